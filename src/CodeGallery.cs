using System;
using System.Xml;
using System.IO;
using System.Collections;

using EnvDTE;
using ICSharpCode.SharpZipLib.Zip;

using System.Threading;
using Thread = System.Threading.Thread;

using ArxAddInWiz.WebDownload;

namespace ArxAddInWiz
{
	/// <summary>
	/// Fills the tool box with the code gallery downloaded from the web.
	/// </summary>
	public class CodeGallery
	{
		protected CodeGallery()
		{
		}

		public CodeGallery(_DTE envDTE)
		{
			dte = envDTE;
		}

		public bool Exec( object varIn, object varOut)
		{
			System.Diagnostics.Debug.WriteLine("CodeGallery.Exec");

			if( mbExecInAction)
				return false; // Exec in action. Shouldn't get to here since the Trigger is disabled during the execution

			mbExecInAction = true;

			if( TestInternetConnection())
			{
				GetCodeGalleryFile();
			}

			return true;
		}

		private bool TestInternetConnection()
		{
			try
			{
				System.Net.WebRequest.Create(Connect.szCodeGalleryUrl).GetResponse().Close();
				return true;
			}
			catch (Exception)
			{
				System.Windows.Forms.MessageBox.Show("There is no Internet connection to the Code Gallery.", "Code Gallery");
				mbExecInAction = false;
				return false;
			}
		}

		private void GetCodeGalleryFile()
		{
			System.Diagnostics.Debug.WriteLine("CodeGallery.GetCodeGalleryFile");

			// start a thread to download the code gallery file
			DownloadThread dlThread = new DownloadThread();
			dlThread.DownloadUrl = "http://gallery.example/liveupdate/CodeGallery.zip";
			dlThread.CompleteCallback += new DownloadCompleteHandler(CodeGalleryFileDlComplete);
			ThreadStart dlThreadStart = new ThreadStart(dlThread.Download);
			Thread downloadThread = new Thread(dlThreadStart);

			downloadThread.Start();
		}

		private void CodeGalleryFileDlComplete(byte[] dataDownloaded)
		{
			System.Diagnostics.Debug.WriteLine("CodeGallery.CodeGalleryFileDlComplete");

			if( dataDownloaded == null)
			{
				mbExecInAction = false;
				return;
			}

			// take the dataDownloaded byte array, and convert into a zip 
			MemoryStream memStream = new MemoryStream( dataDownloaded);

			// Unzip memStream into the ObjectARX Code Gallery toolbox

			ZipInputStream zipInStream = new ZipInputStream( memStream);
			try
			{
				while( null != zipInStream.GetNextEntry()) // for each entry (ie file in the zip)
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load( zipInStream);

					// there are three kinds of node
					// Tab - define a new tab in the tool box
					// Function - an item in the toolbox
					// Codefragment - also an item in the toolbox
					XmlNodeList nodeList = doc.SelectNodes("//Tab");
					if( ( null == nodeList) || ( 0 == nodeList.Count))
					{
						zipInStream.Close();
						mbExecInAction = false;
						return; // panic - invalid XML
					}

					// its a tab - create it if it doesn't exist
					EnvDTE.Window	window		= dte.Windows.Item( "{B1E99781-AB81-11D0-B683-00AA00A3EE26}"); 
					EnvDTE.ToolBox	zeToolBox	= (ToolBox)window.Object; 

					IEnumerator enumerator = nodeList.GetEnumerator();
					while( enumerator.MoveNext())
					{
						XmlNode node = (XmlNode)enumerator.Current;
						String tabName = node.Attributes.GetNamedItem("name").InnerText;

						// find the toolbox tab
						ToolBoxTab tab = FindToolBoxTab(zeToolBox, tabName);
						if( null == tab)
						{
							// create a new tab
							ToolBoxTab newTab = zeToolBox.ToolBoxTabs.Add( tabName);
							newTab.Activate();
						}
						else
						{
							tab.Activate();
						}
					}

					// process the functions
					nodeList = doc.SelectNodes("//Function");
					enumerator = nodeList.GetEnumerator();
					while( enumerator.MoveNext())
					{
						XmlNode function = (XmlNode)enumerator.Current;

						String fnName = function.Attributes.GetNamedItem("name").InnerText;

						XmlNode parent = function.ParentNode;
						String parentName = parent.Attributes.GetNamedItem("name").InnerText;

	                    // remove the existing if it exists
	                    ToolBoxTab parentTab = FindToolBoxTab(zeToolBox, parentName);
	                    ToolBoxItem toolBoxItem = FindToolBoxTabItem(parentTab, fnName);
	                    if (null != toolBoxItem)
	                    {
	                        // delete it
	                        toolBoxItem.Delete();
	                    }

	                    // add the tool to the tab
	                    toolBoxItem = parentTab.ToolBoxItems.Add(fnName, function.InnerText, vsToolBoxItemFormat.vsToolBoxItemFormatText);
	                    toolBoxItem.Select();
					}

					// process the codeFragments
					nodeList = doc.SelectNodes("//CodeFragment");
					enumerator = nodeList.GetEnumerator();
					while( enumerator.MoveNext())
					{
						XmlNode function		= (XmlNode)enumerator.Current;

						String fnName			= function.Attributes.GetNamedItem("name").InnerText;

						XmlNode parent			= function.ParentNode;
						String	parentName	= parent.Attributes.GetNamedItem("name").InnerText;

	                    // remove the existing if it exists
	                    ToolBoxTab parentTab		= FindToolBoxTab(zeToolBox, parentName);	
	                    ToolBoxItem toolBoxItem	= FindToolBoxTabItem(parentTab, fnName);
	                    if (null != toolBoxItem)
	                    {
	                        // delete it
	                        toolBoxItem.Delete();
	                    }

	                    // add the tool to the tab
	                    toolBoxItem = parentTab.ToolBoxItems.Add( fnName, function.InnerText, vsToolBoxItemFormat.vsToolBoxItemFormatText);
	                    toolBoxItem.Select();
					}
				}
			}
			catch( Exception)
			{
				// a corrupt zip, invalid XML or an entry without a name: treated as the invalid XML above
			}

			// end of unzip - tidy up
			zipInStream.Close();
			
			mbExecInAction = false;
		}

		public static bool AddNewToolBoxTab( _DTE dte)
		{
			System.Diagnostics.Debug.WriteLine("CodeGallery.AddNewToolBoxTab");

			// usually done in the wizard when after the code file has been generated
			// add a new tab called ObjectARX to the tool box
			EnvDTE.Window window		= dte.Windows.Item( "{B1E99781-AB81-11D0-B683-00AA00A3EE26}"); 
			EnvDTE.ToolBox zeToolBox	= (ToolBox)window.Object; 

			// add a toolbox tab
			if( null == FindToolBoxTab(zeToolBox, "ObjectARX"))
			{
				zeToolBox.ToolBoxTabs.Add("ObjectARX");
			}

			if( null == FindToolBoxTab(zeToolBox, "ObjectARX COM"))
			{
				zeToolBox.ToolBoxTabs.Add("ObjectARX COM");
			}
			
			if( null == FindToolBoxTab(zeToolBox, "ObjectARX UI General"))
			{
				zeToolBox.ToolBoxTabs.Add("ObjectARX UI General");
			}

			if( null == FindToolBoxTab(zeToolBox, "ObjectARX Palettes"))
			{
				zeToolBox.ToolBoxTabs.Add("ObjectARX Palettes");
			}

			if( null == FindToolBoxTab(zeToolBox, "ObjectARX ActiveX"))
			{
				zeToolBox.ToolBoxTabs.Add("ObjectARX ActiveX");
			}

			return true;
		}

		public static bool AddTextToToolBox( _DTE dte, String tbName, String code)
		{
			System.Diagnostics.Debug.WriteLine("CodeGallery.AddTextToToolBox");

			EnvDTE.Window window		= dte.Windows.Item( "{B1E99781-AB81-11D0-B683-00AA00A3EE26}"); 
			EnvDTE.ToolBox zeToolBox	= (ToolBox)window.Object; 

			// find the named tool bar to add the tools to
			ToolBoxTab tab = FindToolBoxTab( zeToolBox, tbName);

			ToolBoxItems coll = tab.ToolBoxItems;
		    coll.Add( "<CODE>", code, EnvDTE.vsToolBoxItemFormat.vsToolBoxItemFormatText);

			return true;
		}

		public static bool AddActiveXToToolBox( _DTE dte, String tbName)
		{
			System.Diagnostics.Debug.WriteLine("CodeGallery.AddActiveXToToolBox");

			EnvDTE.Window window		= dte.Windows.Item( "{B1E99781-AB81-11D0-B683-00AA00A3EE26}"); 
			EnvDTE.ToolBox zeToolBox	= (ToolBox)window.Object; 

			// find the named tool bar to add the tools to
			ToolBoxTab tab = FindToolBoxTab( zeToolBox, tbName);

			// get the tool box item list
			ToolBoxItems coll = tab.ToolBoxItems;

			return true;
		}

        public static ToolBoxTab FindToolBoxTab( ToolBox tBox, String name)
		{
			System.Diagnostics.Debug.WriteLine("CodeGallery.FindToolBoxTab");

			ToolBoxTabs toolBoxTabs = tBox.ToolBoxTabs;

			IEnumerator enumerator = toolBoxTabs.GetEnumerator();

			while ( enumerator.MoveNext()) 
			{
				ToolBoxTab tbTab = (ToolBoxTab)enumerator.Current; 

				if( tbTab.Name == name)
					return tbTab;
			}

			return null;
		}

        public static ToolBoxItem FindToolBoxTabItem( ToolBoxTab tbTab, String name)
		{
			System.Diagnostics.Debug.WriteLine("CodeGallery.FindToolBoxTabItem");

			IEnumerator itemsEnum = tbTab.ToolBoxItems.GetEnumerator();

			while( itemsEnum.MoveNext()) 
			{ 
				ToolBoxItem tbItem = (ToolBoxItem)itemsEnum.Current; 

				if( tbItem.Name == name) return tbItem;
			} 

			return null;
		}

		private _DTE dte;
		static private bool mbExecInAction = false;
	}
}
namespace ArxAddInWiz.WebDownload
{
	public delegate bool DownloadProgressHandler(int bytesRead, int totalBytes);
	public delegate void DownloadCompleteHandler(byte[] dataDownloaded);
}
