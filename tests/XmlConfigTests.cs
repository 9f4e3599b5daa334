/*
 * Checks typed reads, defaults and saving with XmlConfig under a product name that is new on each
 * run, so no earlier settings file is found; the file is deleted at the end.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;
using XmlConfigurator;

namespace ArxAddInWiz.Tests
{
	public class XmlConfigTests
	{
		[Fact]
		public void ReadsTypedValuesAndKeepsWhatIsSaved()
		{
			string product = "ArxAddInWizTest" + Guid.NewGuid().ToString("N");
			XmlConfig config = new XmlConfig("Autodesk", product, "Settings");

			// Values come back as bool, int, DateTime or string, and a missing path returns the
			// default passed in.
			Assert.Equal(true, config.ValueAt(".//Autodesk/Wizards/ObjectARX/FirstTime"));
			Assert.IsType<int>(config.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/Frequency"));
			Assert.IsType<DateTime>(config.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastDate"));
			Assert.Equal("on", config.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/Active"));
			Assert.Equal(true, config.ValueAt(".//Autodesk/Wizards/ObjectARX/Missing", true));

			config.SetValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastDate", "12/24/2026");
			config.SetValueAt(".//Autodesk/Wizards/ObjectARX/Added/Value", false);
			config.Save();

			// A new XmlConfig reads the saved file, and the date stored as a string comes back as
			// a DateTime.
			Assert.Equal(new DateTime(2026, 12, 24), new XmlConfig("Autodesk", product, "Settings").ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastDate"));
			string file = Path.Combine(Path.Combine(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk"), product), "Settings.xml");
			XmlDocument saved = new XmlDocument();
			saved.Load(file);
			// A bool is stored as its .NET text, False.
			Assert.Equal("False", saved.SelectSingleNode(".//Autodesk/Wizards/ObjectARX/Added/Value").InnerText);
			Directory.Delete(Path.GetDirectoryName(file), true);
		}
	}
}
