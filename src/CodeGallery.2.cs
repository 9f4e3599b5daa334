using System;
using System.Xml;
using System.IO;
using System.Threading;

using EnvDTE;
using ICSharpCode.SharpZipLib.Zip;

using ArxAddInWiz.WebDownload;


namespace ArxAddInWiz
{
	/// <summary>
	/// Downloads a zip of XML snippet definitions and adds them to the Visual Studio toolbox as
	/// tabs and text items.
	/// </summary>
	public class CodeGallery
	{		
		protected CodeGallery() {}
		public CodeGallery(_DTE envDTE)
		{
			dte = envDTE;
		}

		/// <summary>
		/// mbExecInAction is static, so only one download runs at a time across all instances. A
		/// second call returns false while one is pending. The completion callback clears the flag.
		/// </summary>
		public bool Exec (object varIn, object varOut)
		{
			if (mbExecInAction ) return false;
			mbExecInAction = true;			
			if (TestInternetConnection())
			{
				GetCodeGalleryFile();
			}
			return true;
		}
		
		private bool TestInternetConnection()
		{			
			return true;
		}
		private void GetCodeGalleryFile()
		{			
			WebDownload.DownloadThread downloadThread = new ArxAddInWiz.WebDownload.DownloadThread();
			downloadThread.DownloadUrl = "https://updates.example/liveupdate/CodeGallery.zip";			
			downloadThread.CompleteCallback += new ArxAddInWiz.WebDownload.DownloadCompleteHandler(CodeGalleryFileDlComplete);
			// The download runs on its own thread. CodeGalleryFileDlComplete receives the bytes,
			// and null means there is nothing to apply.
			Thread t = new Thread(new ThreadStart(downloadThread.Download));
			t.Start();
		}		
		private void CodeGalleryFileDlComplete( byte[] dataDownloaded)
		{
			if (dataDownloaded == null)
			{
				// Nothing to do
				mbExecInAction = false;
				return;
			}
			MemoryStream memStream = new MemoryStream(dataDownloaded);			
			
			ZipInputStream zis = new ZipInputStream(memStream);			
			while (zis.GetNextEntry() != null)
			{
				XmlDocument doc = new XmlDocument();
				// A null resolver keeps XmlDocument from fetching external DTDs or entities while
				// loading each entry.
				doc.XmlResolver = null;
				doc.Load(zis);									
				// Add new tabs
				XmlNodeList tabs = doc.SelectNodes(".//Tab");
				if (tabs == null || tabs.Count==0)
				{
					return;
				}								
				Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox);
				ToolBox toolbox = (ToolBox)window.Object;				
				
				foreach( XmlNode tab in tabs)
				{
					string tabName = tab.Attributes.GetNamedItem("name").InnerText;
					
					if (FindToolBoxTab(toolbox, tabName)== null)
					{					
						ToolBoxTab t = toolbox.ToolBoxTabs.Add(tabName);
						t.Activate();
					}
				}				
				tabs = doc.SelectNodes(".//Function");
				foreach (XmlNode function in tabs)
				{					
					string name = function.Attributes.GetNamedItem("name").InnerText;
					XmlNode ctext = function.ParentNode;
					string tabName = ctext.Attributes.GetNamedItem("name").InnerText;
					ToolBoxTab tbTab = FindToolBoxTab(toolbox, tabName);
					// An existing item with the same name is deleted and re-added, so a repeated
					// run replaces snippets rather than duplicating them.
					ToolBoxItem item = FindToolBoxTabItem(tbTab, name);
					if (item != null)
					{
						item.Delete();
					}
					item = tbTab.ToolBoxItems.Add(name, function.InnerText, vsToolBoxItemFormat.vsToolBoxItemFormatText);
					
				}				
				tabs = doc.SelectNodes(".//CodeFragment");
				foreach (XmlNode codeFragment in tabs)
				{					
					string name = codeFragment.Attributes.GetNamedItem("name").InnerText;
					XmlNode ctext = codeFragment.ParentNode;
					string tabName = ctext.Attributes.GetNamedItem("name").InnerText;
					ToolBoxTab tbTab = FindToolBoxTab(toolbox, tabName);
					ToolBoxItem item = FindToolBoxTabItem(tbTab, name);
					if (item != null)
					{
						item.Delete();
					}
					item = tbTab.ToolBoxItems.Add(name, codeFragment.InnerText, vsToolBoxItemFormat.vsToolBoxItemFormatText);
				}
				
			}			
			zis.Close();
			mbExecInAction = false;
		}	
		/// <summary>
		/// Creates the fixed set of tabs and skips any that already exist, so repeated calls add
		/// nothing new.
		/// </summary>
		public static bool AddNewToolBoxTab(_DTE dte)
		{			
			Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox);
			ToolBox toolbox = (ToolBox)window.Object;
			if (FindToolBoxTab(toolbox, "ObjectARX") == null)
			{
				toolbox.ToolBoxTabs.Add("ObjectARX");
			}
			if (FindToolBoxTab(toolbox, "ObjectARX COM") == null)
			{
				toolbox.ToolBoxTabs.Add("ObjectARX COM");
			}
			if (FindToolBoxTab(toolbox, "ObjectARX UI General") == null)
			{
				toolbox.ToolBoxTabs.Add("ObjectARX UI General");
			}
			if (FindToolBoxTab(toolbox, "ObjectARX Palettes") == null)
			{
				toolbox.ToolBoxTabs.Add("ObjectARX Palettes");
			}
			if (FindToolBoxTab(toolbox, "ObjectARX ActiveX") == null)
			{
				toolbox.ToolBoxTabs.Add("ObjectARX ActiveX");
			}
			return true;
		}
		public static bool AddTextToToolBox(_DTE dte, string tbName, string code)
		{
			
			Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox);
			ToolBox toolbox = (ToolBox)window.Object;						

			ToolBoxTab tbTab = FindToolBoxTab(toolbox, tbName);
			ToolBoxItems tbItems = tbTab.ToolBoxItems;
			tbItems.Add("<CODE>",				
				code,				
				vsToolBoxItemFormat.vsToolBoxItemFormatText);
				
			return true;
		}		

		public static bool AddActiveXToToolBox(_DTE dte, string tbName)
		{			
			Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox);
			ToolBox toolbox = (ToolBox)window.Object;	
			
			ToolBoxTab tbTab = FindToolBoxTab(toolbox, tbName);					
			ToolBoxItems tbItems = tbTab.ToolBoxItems;
			return true;
		}		
		/// <summary>
		/// Linear search by exact, case-sensitive name. Returns null when no tab matches.
		/// </summary>
		public static EnvDTE.ToolBoxTab FindToolBoxTab(ToolBox tBox, string name)
		{
			System.Collections.IEnumerator enumerator = tBox.ToolBoxTabs.GetEnumerator();
			while(enumerator.MoveNext())
			{
				ToolBoxTab t = (ToolBoxTab)enumerator.Current;
				if (t.Name == name)
					return t;
			}
			return null;
		}

		/// <summary>
		/// Linear search within one tab by exact item name. Returns null when absent.
		/// </summary>
		public static EnvDTE.ToolBoxItem FindToolBoxTabItem(ToolBoxTab tbTab, string name)
		{
			System.Collections.IEnumerator enumerator = tbTab.ToolBoxItems.GetEnumerator();
			while(enumerator.MoveNext())
			{
				ToolBoxItem t = (ToolBoxItem)enumerator.Current;
				if (t.Name == name)
					return t;
			}
			return null;
		}
		private EnvDTE._DTE dte;		
		private static bool mbExecInAction = false;
		

	}
}
namespace ArxAddInWiz.WebDownload
{
	public delegate bool DownloadProgressHandler(int bytesRead, int totalBytes);
	public delegate void DownloadCompleteHandler(byte[] dataDownloaded);
}
