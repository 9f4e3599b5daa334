using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;

namespace XmlConfigurator
{
	/// <summary>
	/// The user's settings file, ApplicationData\company\product\baseName.xml, started from the
	/// default baseName.xml that ships beside the add-in. All instances for one file share one
	/// document, so a value set through one is seen, and saved, through the others.
	/// </summary>
	public class XmlConfig
	{
		private static Hashtable mDocs = new Hashtable();
		private string mFileName;

		public XmlConfig(string company, string product, string baseName)
		{
			string folder = Path.Combine(Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), company), product);
			mFileName = Path.Combine(folder, baseName + ".xml");
			lock (mDocs)
			{
				if (mDocs[mFileName] != null)
					return;
				if (!File.Exists(mFileName))
				{
					Directory.CreateDirectory(folder);
					File.Copy(Path.Combine(Path.GetDirectoryName(typeof(XmlConfig).Assembly.Location), baseName + ".xml"), mFileName);
				}
				XmlDocument doc = new XmlDocument();
				doc.Load(mFileName);
				mDocs[mFileName] = doc;
			}
		}

		public XmlDocument XmlDoc
		{
			get { return (XmlDocument)mDocs[mFileName]; }
		}

		public bool Exists(string xpath)
		{
			return XmlDoc.SelectSingleNode(xpath) != null;
		}

		public object ValueAt(string xpath)
		{
			return ValueAt(xpath, null);
		}

		/// <summary>
		/// The node's text as bool ("True"/"False"), int, DateTime ("MM/dd/yyyy") or else string;
		/// defaultValue when the node is missing.
		/// </summary>
		public object ValueAt(string xpath, object defaultValue)
		{
			XmlNode node = XmlDoc.SelectSingleNode(xpath);
			if (node == null)
				return defaultValue;
			string text = node.InnerText;
			bool b;
			int i;
			DateTime d;
			if (bool.TryParse(text, out b))
				return b;
			if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
				return i;
			if (DateTime.TryParseExact(text, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
				return d;
			return text;
		}

		/// <summary>Sets the node's text, creating the missing elements along the path.</summary>
		public void SetValueAt(string xpath, object value)
		{
			XmlNode node = XmlDoc.SelectSingleNode(xpath);
			if (node == null)
			{
				node = XmlDoc;
				foreach (string name in xpath.TrimStart('.', '/').Split('/'))
				{
					XmlNode child = node.SelectSingleNode(name);
					if (child == null)
						child = node.AppendChild(XmlDoc.CreateElement(name));
					node = child;
				}
			}
			node.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public void Save()
		{
			XmlDoc.Save(mFileName);
		}
	}
}
