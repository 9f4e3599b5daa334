using System;
using System.Runtime.InteropServices; 		

using System.Windows.Forms;

using ArxAddInWiz;

using EnvDTE;

namespace ArxAddInWiz
{
	public class ArxHelp
	{
		const int VK_LSHIFT   = 0xA0;
		const int VK_RSHIFT   = 0xA1;
		const int VK_LCONTROL = 0xA2;
		const int VK_RCONTROL = 0xA3;
		const int VK_LMENU    = 0xA4;
		const int VK_RMENU    = 0xA5;
		
		[DllImport("user32.dll")]
		public static extern short GetKeyState(int nVirtKey);
		
		/// <summary>
		/// Opens a help file at the word under the caret. Shift picks the Second configured file,
		/// Control the Third, and otherwise the First. If none is configured, the user picks one
		/// and it is saved. Cancelling returns false.
		/// </summary>
		public static bool ArxHelp_Display(ref XmlConfigurator.XmlConfig config, Document doc)
		{
			string configpath = ".//Autodesk/Wizards/ObjectARX/Helps/First";
			if (ArxHelp.GetKeyState(VK_LSHIFT) != 0 ||
				ArxHelp.GetKeyState(VK_RSHIFT) != 0 )
			{
				configpath = ".//Autodesk/Wizards/ObjectARX/Helps/Second";
			}
			else if (ArxHelp.GetKeyState(VK_LCONTROL) != 0 ||
				ArxHelp.GetKeyState(VK_RCONTROL) != 0)
			{
				configpath = ".//Autodesk/Wizards/ObjectARX/Helps/Third";
			}
			string path = (string)config.ValueAt(configpath);
			if (path == null || path == "")
			{
				System.Windows.Forms.MessageBox.Show("No help file configured. Please specify help file to use!");
				OpenFileDialog dlg = new OpenFileDialog();
				dlg.Multiselect = false;
				dlg.CheckFileExists = true;
				dlg.FileName = "arxref.chm";
				dlg.DefaultExt = "chm";
				dlg.AddExtension = true;
				dlg.Title = "Please select ObjectARX .chm help file.";
				DialogResult result = dlg.ShowDialog();
				if (result != DialogResult.OK) return false;
				config.SetValueAt(configpath, dlg.FileName);
				config.Save();
				path = dlg.FileName;
			}
			try
			{
				// Get the word under the cursor
				string word = "";
				if (doc != null && doc.Type == "Text")
				{
					TextSelection tsel = (TextSelection)doc.Selection;
					if (tsel != null)
					{
						word = tsel.Text.Trim();
						if (word == null || word == "")
						{
							// With an empty selection, select the word around the caret, read it,
							// and then put the caret back at its original offset.
							VirtualPoint point = tsel.ActivePoint;
							int absoffset = point.AbsoluteCharOffset;
							tsel.WordLeft(false, 1);
							tsel.WordRight(true, 1);
							word = tsel.Text.Trim();
							tsel.MoveToAbsoluteOffset(absoffset, false);
						}
					}
				}
				// An empty word opens the help at its default topic. Otherwise the word is looked
				// up in the keyword index.
				if (word == null || word == "")
				{
					System.Windows.Forms.Help.ShowHelp(null, path, System.Windows.Forms.HelpNavigator.Topic);
				}
				else
				{
					System.Windows.Forms.Help.ShowHelp(null, path, System.Windows.Forms.HelpNavigator.KeywordIndex, word);
				}
			}
			catch(System.Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.ToString());
			}

			return true;
		}

	}
}
