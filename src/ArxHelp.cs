using System;
using System.Windows.Forms;


using System.Runtime.InteropServices;
using EnvDTE;

namespace ArxAddInWiz
{
	/// <summary>
	/// ArxHelp launches the configured ObjectARX help file.
	/// </summary>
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

		// This function returns false if no help file is configured and the user
		// cancels the selection of one, otherwise it returns true.
		static public bool ArxHelp_Display( ref XmlConfigurator.XmlConfig config, Document doc)
		{	
			String configStr = ".//Autodesk/Wizards/ObjectARX/Helps/First";
			// A held key sets the high bit, so the state is negative; the low bit only toggles.
			if( GetKeyState( VK_LSHIFT) < 0 || GetKeyState( VK_RSHIFT) < 0)
			{
				configStr = ".//Autodesk/Wizards/ObjectARX/Helps/Second";
			}
			else if( GetKeyState( VK_LCONTROL) < 0 || GetKeyState( VK_RCONTROL) < 0)
			{
				configStr = ".//Autodesk/Wizards/ObjectARX/Helps/Third";
			}

 			// get the help string to launch
			String helpStr = (String) config.ValueAt( configStr);
			
			// if its blank, get the user to select one and save the value
			if( helpStr == null || helpStr == "")
			{
				System.Windows.Forms.MessageBox.Show( "No help file configured. Please specify help file to use!");
				
				OpenFileDialog fDlg = new OpenFileDialog();

				fDlg.Multiselect = false;
				fDlg.CheckFileExists = true;
				fDlg.FileName = "arxref.chm";
				fDlg.DefaultExt = "chm";
				fDlg.AddExtension = true;
				fDlg.Title = "Please select ObjectARX .chm help file.";

				DialogResult result = fDlg.ShowDialog();

				if( result != System.Windows.Forms.DialogResult.OK)
				{
					return false;
				}

				// save the settings
				config.SetValueAt( configStr, fDlg.FileName);
				
				// save this change to the file
				config.Save();
				helpStr = fDlg.FileName;
			}	

			try
			{
                String keyword = "";

                if (doc != null && doc.Type == "Text")
                {
                    TextSelection ts = (TextSelection)doc.Selection;
                    if (ts != null)
                    {
                        keyword = ts.Text.Trim();

                        // If there's no selection, try finding a word around the cursor.
                        if (keyword == null || keyword == "")
                        {
                            // Save the current position so we can go back to it after selecting the expression.
                            VirtualPoint virtualCaretPos = ts.ActivePoint;
                            int absoluteCaretPos = virtualCaretPos.AbsoluteCharOffset;
                            ts.WordLeft(false, 1);
                            ts.WordRight(true, 1);
                            keyword = ts.Text.Trim();

                            // Restore the caret to where it started.
                            ts.MoveToAbsoluteOffset(absoluteCaretPos, false);
                        }
                    }
                }
                if (keyword == null || keyword == "")
                {
                    Help.ShowHelp(null, helpStr, HelpNavigator.Topic);
                }
                else
                {
                    Help.ShowHelp(null, helpStr, HelpNavigator.KeywordIndex, keyword);
                }
			}
			catch( System.Exception ex)
			{
				System.Windows.Forms.MessageBox.Show( ex.ToString());	
			}	
			return true;
		}
	}


}
