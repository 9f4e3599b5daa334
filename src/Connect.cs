namespace ArxAddInWiz
{
	using System;
	using Extensibility;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;    
	using System.Drawing;
	using System.Resources;
	using System.Collections;
	using EnvDTE;
	using System.Reflection;
	using System.IO;
	using System.Globalization;
	using System.Text;
	using System.Diagnostics;
	using System.Threading;
	using Thread = System.Threading.Thread;
	using XmlConfigurator;
	using Microsoft.VisualStudio.VCCodeModel;
	using Microsoft.VisualStudio.VCProjectEngine;
	using Microsoft.VisualStudio.CommandBars;
	using EnvDTE80;
	using ArxAddInWiz.Web;


	/// <summary>
	/// The object for implementing an Add-in.
	/// </summary>
	/// <seealso class='IDTExtensibility2' />
	[GuidAttribute("4A350855-1514-4bd0-BE7F-15CA26977EC4"), ProgId("ArxAddInWiz.Connect")]
	public partial class Connect : EnvDTE.IDTCommandTarget, Extensibility.IDTExtensibility2
	{
		//keep in sync with VC Features.cs
		public const string LiveUpdateVersion = "10, 0, 1, 0";

		//keep in sync with VC AddInCompany (VC Features.cs)
		public const string AddInCompany = "Autodesk";

		//keep in sync with VC AddInBaseConfigName (VC Features.cs)
		public const string AddInBaseConfigName = "Settings";				

		//keep in sync with VC szAddInWiz (VC Features.cs)
		public const string szAddInWiz = "ArxAddInWiz.xml";

		//keep in sync with VC szClsExplorerFile (VC Features.cs)
		public const string szClsExplorerFile = "ClassExplorer.xml";

		//keep in sync with VC szClsMethodGroupFile (VC Features.cs)
		public const string szClsMethodGroupFile = "ClassMethodGroups.xml";

		//keep in sync with VC szLiveUpateInstructionsUrl (VC Features.cs)
		public const string szLiveUpateInstructionsUrl = "http://updates.example/liveupdate/devcon.txt";
			
		//keep in sync with VC szCodeGalleryUrl (VC Features.cs)
		public const string szCodeGalleryUrl = "http://updates.example/liveupdate/CodeGallery.zip";

		/// <summary>
		/// This placeholder is always replaced in the constructor, before any add-in code reads it.
		/// </summary>
		public static string LiveUpdateKey = "<see Assembly>";

		/// <summary>
		/// The constructor overwrites this with the assembly's AssemblyTitle.
		/// </summary>
		public static string AddInProductName = "<see Assembly>";

		private EnvDTE._DTE mApplicationObject;
		private AddIn mAddInInstance;
		private EnvDTE.Window mClassExplorer;
		private object mClassExplorerCtrl;
		private XmlConfigurator.XmlConfig mConfig;
		/// <summary>
		/// Implements the constructor for the Add-in object. Place your initialization code within this method.
		/// </summary>
		public Connect()
		{
			// Indexing [0] throws if the assembly has no AssemblyTitle attribute, so the add-in
			// cannot be created without one.
			Assembly a = Assembly.GetExecutingAssembly();
			AssemblyTitleAttribute t = 
				a.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0] as AssemblyTitleAttribute;
			Connect.AddInProductName = t.Title;

			// The title wrapped in brackets, e.g. a title of "Foo" gives "[Foo]".
			Connect.LiveUpdateKey = "[" + AddInProductName + "]";
		}

		/// <summary>
		/// Implements the OnConnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is 
		/// being loaded.
		/// </summary>
		/// <param name='application'>Root object of the host application.</param>
		/// <param name='connectMode'>Describes how the Add-in is being loaded.</param>
		/// <param name='addInInst'>Object representing this Add-in.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{            		
			mApplicationObject = (EnvDTE._DTE)application;			
			mAddInInstance = (EnvDTE.AddIn)addInInst;			
			mConfig = new XmlConfigurator.XmlConfig(Connect.AddInCompany, Connect.AddInProductName,
				Connect.AddInBaseConfigName);
			
			Commands commands = mApplicationObject.Commands;
			_CommandBars commandBars = mApplicationObject.CommandBars as _CommandBars;
			CommandBar menuBarCommandBar = null, myCommandBar = null;

			// Looks for a toolbar created on an earlier load so a second "ObjectARX AddIn" bar is
			// not added each time the add-in loads. Any failure here is swallowed, which leaves
			// myCommandBar null and leads to creation below.
			try
			{
				CommandBar tools = commandBars["Tools"];
				foreach (CommandBar bar in commandBars)
				{
					if (bar.Name == "ObjectARX AddIn")
					{
						myCommandBar = bar;
						break;
					}
				}
			}
			catch {}

			// The toolbar is created only when the search above found none.
			if(myCommandBar == null)
			{
				try
				{
					myCommandBar = (CommandBar)mApplicationObject.Commands.AddCommandBar("ObjectARX AddIn", vsCommandBarType.vsCommandBarTypeToolbar, null, 0);
					myCommandBar.Protection = MsoBarProtection.msoBarNoProtection;
					myCommandBar.Visible = true;
					myCommandBar.Position = MsoBarPosition.msoBarTop;
				}
				catch(System.Exception error)
				{
					MessageBox.Show(error.ToString(), "");
				}
			}
				
			try
			{			
				// menuBarCommandBar is still null here, so only the toolbar is passed to
				// CreateAddInCommand.
				CreateAddInCommand(menuBarCommandBar, myCommandBar, "ArxCmds", "ObjectARX Commands ...", 111);
				CreateAddInCommand(menuBarCommandBar, myCommandBar, "QuamelioClassExplorer", "Autodesk Class Explorer...", 601);
				CreateAddInCommand(menuBarCommandBar, myCommandBar, "CodeGallery", "Code Gallery...", 115);
				CreateAddInCommand(menuBarCommandBar, myCommandBar, "ArxHelp", "AddIn Help...", 117);
				CreateAddInCommand(menuBarCommandBar, myCommandBar, "Config", "AddIn Configuration...", 118);
				CreateAddInCommand(menuBarCommandBar, myCommandBar, "AboutBox", "About ArxAddInWiz...", 119);							
			}
			catch(System.Exception error)
			{
				MessageBox.Show(error.ToString(), "");
			}


			
			// (re)attach to the debugger events - if the customer has the solution in the ide when it first gets loaded the 
			// debugger/build events dont get properly hooked-up - this will force a reconnect...
			refreshThread = new Thread(new ThreadStart(this.RefreshThread));
			refreshThread.Name = "RefreshThreadMain";
			refreshThread.Start();


		}

		/// <summary>
		/// Implements the OnDisconnection method of the IDTExtensibility2 interface. Receives notification that the Add-in is 
		/// being unloaded.
		/// </summary>
		/// <param name='disconnectMode'>Describes how the Add-in is being unloaded.</param>
		/// <param name='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
		{            
			((EnvDTE._dispDebuggerEvents_Event)mApplicationObject.Events.DebuggerEvents).OnEnterRunMode -= enterRunModeHandler;
			enterRunModeHandler = null;

			// The refresh loop never exits on its own, so it has to be aborted at unload.
			if(refreshThread.IsAlive)
			{
				refreshThread.Abort();
			}

			// The configuration is saved both here and in OnBeginShutdown.
			mConfig.Save();
		}

		/// <summary>
		/// Implements the OnAddInsUpdate method of the IDTExtensibility2 interface. Receives notification when the collection 
		/// of Add-ins has changed.
		/// </summary>		
		/// <param name='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />		
		public void OnAddInsUpdate(ref Array custom)
		{
		}
		
		/// <summary>
		/// Implements the OnStartupComplete method of the IDTExtensibility2 interface. Receives notification that the host 
		/// application has completed loading.
		/// </summary>
		/// <param name='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnStartupComplete(ref Array custom)
		{
			//check for auto-loading Class Explorer
			bool bAutoLoad = (bool)mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/ClassExplorer/DisplaysAtLoadTime");
			if(bAutoLoad)
			{
				DisplayAutodeskClassExplorer();
			}
			
			//check for first usage of this add-in & show help
			bAutoLoad = (bool)mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/FirstTime");
			if(bAutoLoad)
			{
				mConfig.SetValueAt(".//Autodesk/Wizards/ObjectARX/FirstTime", false);

				string sPath = mAddInInstance.SatelliteDllPath;
				// The same prefix rule applies: the help file is expected in the folder that
				// contains the "ArxAddInWiz" part of the path.
				sPath = sPath.Substring( 0,  sPath.IndexOf("ArxAddInWiz"));
				HHInterop.HtmlHelp_DisplayTopic( 0, sPath + "ArxWizardHelp.chm::HTML/HowToUseObjectARXWizard.htm" );
			}

			LiveUpdate();
		}

		/// <summary>
		/// Implements the OnBeginShutdown method of the IDTExtensibility2 interface. Receives notification that the host
		/// application is being unloaded.
		/// </summary>
		/// <param name='custom'>Array of parameters that are host application specific.</param>
		/// <seealso class='IDTExtensibility2' />
		public void OnBeginShutdown(ref Array custom)
		{
			mConfig.Save();
		}

		public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, 
			ref vsCommandStatus status, ref object commandText)
		{
			// Status is set only when no text is requested. Names not listed here leave status as
			// the caller passed it.
			if(neededText == vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if(commandName == "ArxAddInWiz.Connect.ArxCmds")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
				if(commandName == "ArxAddInWiz.Connect.QuamelioClassExplorer")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
				if(commandName == "ArxAddInWiz.Connect.CodeGallery")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}			
				if(commandName == "ArxAddInWiz.Connect.LiveUpdate")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}			
				if(commandName == "ArxAddInWiz.Connect.ArxHelp")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
				if(commandName == "ArxAddInWiz.Connect.Config")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
				if(commandName == "ArxAddInWiz.Connect.AboutBox")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
				}
			}
		}

		public void Exec(string commandName, vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// Stays false for unknown names or other execute options, which lets the IDE route the
			// command elsewhere.
			handled = false; 

			if(executeOption == EnvDTE.vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "ArxAddInWiz.Connect.ArxCmds")
				{
					ArxCmds cmd = new ArxCmds(mApplicationObject);
					handled = cmd.Exec(varIn, varOut);
					return;
				}
				if(commandName == "ArxAddInWiz.Connect.QuamelioClassExplorer")
				{
					DisplayAutodeskClassExplorer();
					handled = true;
					return;
				}

				if(commandName == "ArxAddInWiz.Connect.CodeGallery")
				{
					CodeGallery cg = new CodeGallery(mApplicationObject);
					handled = cg.Exec(varIn, varOut);
					return;
				}			
				
				if(commandName == "ArxAddInWiz.Connect.LiveUpdate")
				{
					handled = true;
					RunLiveUpdate();
					return;
				}
				
				
				if(commandName == "ArxAddInWiz.Connect.ArxHelp")
				{
					handled = true;

					bool bUseCHM = (bool)mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/Helps/CHM");
					if(bUseCHM == false)
					{
						string sPath = mAddInInstance.SatelliteDllPath;
						// Keeps everything before the "ArxAddInWiz" part of the satellite path,
						// including the trailing separator, so the help file name can be appended
						// directly. Substring throws if the name is absent, because IndexOf
						// returns -1.
						sPath = sPath.Substring( 0,  sPath.IndexOf("ArxAddInWiz"));
						HHInterop.HtmlHelp_DisplayTopic(0, sPath + "ArxWizardHelp.chm::HTML/IntegratedHelpFile.htm" );
					}
					else
					{
						ArxHelp.ArxHelp_Display(ref mConfig,  mApplicationObject.ActiveDocument);
					}
					return;
				}
				if(commandName == "ArxAddInWiz.Connect.Config")
				{
					handled = true;
					mApplicationObject.ExecuteCommand("Tools.Options", "");
					return;
				}

				if(commandName == "ArxAddInWiz.Connect.AboutBox")
				{
					handled = true;
					AboutBox dlg = new AboutBox();
					dlg.mPath = mAddInInstance.SatelliteDllPath;
					// The -1 also drops the separator, e.g. "C:\X\ArxAddInWiz\..." gives "C:\X".
					dlg.mPath = dlg.mPath.Substring( 0,  dlg.mPath.IndexOf("ArxAddInWiz")-1);
					dlg.ShowDialog();
					dlg.Dispose();
				}
			}
		}
		
		[DllImport("kernel32.dll", EntryPoint="LoadLibrary")]
		public static extern int LoadLibrary(string moduleName);

		[DllImport("kernel32.dll", EntryPoint="FreeLibrary")]
		public static extern bool FreeLibrary( int hModule );

		[DllImport("user32.dll", EntryPoint="LoadBitmap")]
		public static extern int LoadBitmap(int hInstance, IntPtr name);

		[DllImport("gdi32.dll", EntryPoint="DeleteObject")]
		public static extern int DeleteObject(int hObject);

		[DllImport("olepro32.dll", EntryPoint="OleCreatePictureIndirect") ]
		internal static extern unsafe int OleCreatePictureIndirect( PICTDESC* pictdesc, Guid* iidref, bool own, ref stdole.IPictureDisp picdisp_ptr);
		internal struct PICTDESC
		{ public int cbSizeOfStruct, picType, hbitmap, hpal, reserved; }

		protected unsafe void CreateIPictureDispFromBitmap(ref stdole.IPictureDisp picdisp, ref Bitmap tabBitmap)
		{
			try
			{
				int i, j;
				// Only the top-left 16x16 pixels are scanned. A smaller bitmap makes GetPixel
				// throw, and the catch below then leaves picdisp unchanged.
				for(i=0;i<16;i++)
				{
					for(j=0;j<16;j++)
					{
						// Pixels of RGB 0,254,0 act as a transparency key and are repainted with
						// the control colour so they blend into the tab.
						if(tabBitmap.GetPixel(i, j) == Color.FromArgb(0, 254, 0))
						{
							tabBitmap.SetPixel(i, j, SystemColors.Control);
						}
					}
				}

				Guid _pic_iid = new Guid((typeof(stdole.IPictureDisp).GetCustomAttributes(
					typeof(GuidAttribute), false)[0] as GuidAttribute).Value);
				PICTDESC picdesc = new PICTDESC();
				picdesc.cbSizeOfStruct = sizeof(PICTDESC);
				// 1 is the OLE picture type for a bitmap, so only hbitmap is read and hpal stays
				// 0.
				picdesc.picType = 1;
				picdesc.hbitmap = (int) tabBitmap.GetHbitmap();
				picdesc.hpal = 0;
				// Passing true hands ownership of the GDI bitmap to the new picture object, so it
				// is released together with the picture.
				OleCreatePictureIndirect( &picdesc, &_pic_iid, true, ref picdisp);
			}
			catch
			{}
		}

		protected Bitmap LoadBitmapResource(string name)
		{
			Assembly resourceAsm = Assembly.LoadFrom(mAddInInstance.SatelliteDllPath);
			// Only the first manifest resource in the satellite assembly is searched.
			System.IO.Stream resourceStream = resourceAsm.GetManifestResourceStream(resourceAsm.GetManifestResourceNames()[0]);
			using(ResourceReader resources = new ResourceReader(resourceStream))
			foreach(DictionaryEntry	de in resources)
			{
				if(de.Key.ToString() == name)
				{
					// Returns a copy so the image does not depend on the reader, which closes the
					// stream. The method returns null when no key matches.
					return new Bitmap((Image)de.Value);
				}
			}
			return null;
		}

		protected void DisplayAutodeskClassExplorer()
		{
			DTE2 dte = (DTE2)mApplicationObject;
			Windows2 win2 = (Windows2) dte.Windows;
			Assembly asm = Assembly.GetExecutingAssembly();
			// Every call creates the tool window again under the same fixed GUID, and the new
			// control replaces mClassExplorerCtrl.
			mClassExplorer = win2.CreateToolWindow2(mAddInInstance, asm.Location, 
				"ArxAddInWiz.ClassExplorerCtrl",  "Autodesk Class Explorer", 
				"{2A1D25A7-5B8A-4db2-8FCC-7BD4160E18C8}", ref mClassExplorerCtrl);

			Bitmap tabBitmap = LoadBitmapResource("601");
			stdole.IPictureDisp Pic = null;
			CreateIPictureDispFromBitmap(ref Pic, ref tabBitmap);
			mClassExplorer.SetTabPicture( Pic );

			object[] args = {mApplicationObject, mAddInInstance.SatelliteDllPath};
			// The control is held only as object, so its setup method is invoked by name. Renaming
			// LoadClassExplorer breaks this call at run time, not at compile time.
			mClassExplorerCtrl.GetType().InvokeMember("LoadClassExplorer",  
				BindingFlags.InvokeMethod, null,  mClassExplorerCtrl, args);

			mClassExplorer.Visible = true;
			mClassExplorer.SetFocus();
		}

		protected void RunLiveUpdate()
		{
			LiveUpdateDlg dlg = new LiveUpdateDlg();
			dlg.Show();
			// The parent is assigned after Show, which makes the dialog a child of the IDE main
			// window.
			dlg.Parent = Control.FromHandle( (IntPtr)mApplicationObject.MainWindow.HWnd );
			dlg.BringToFront();
		}

		protected void LiveUpdate()
		{
			string sActive = (string)mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/Active");
			bool bActive = sActive.ToLower() == "on";
			DateTime dtNow = DateTime.Today;
			DateTime dtLast = (DateTime)mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastDate");
			DateTime dtTry = (DateTime)mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastTry");
			// At most one attempt per day: LastTry is compared with today's date, which has no
			// time part.
			if(dtTry == dtNow)
			{
				return;
			}

			int iFreq = (int)mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/Frequency");
			TimeSpan ts = dtNow - dtLast;
			// 180 days stands in for six months. A Yes forces the check on and sets the frequency
			// to one day, so the test below passes, since ts is already over 180.
			if(ts.TotalDays > (30*6))
			{
				if(MessageBox.Show("It's been 6 months since you last updated the Wizards "
					+ "- would you like to see if there is an update available now?", 
					"LiveUpdate", MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					bActive = true;
					iFreq = 1;
				}
			}

			// Frequency is in days, e.g. 7 means a check only once a week has passed since
			// LastDate.
			if(bActive && ts.TotalDays >= iFreq)
			{
				//save configuration information here in case something goes wrong - i.e. error condition
				DateTimeFormatInfo fi = new DateTimeFormatInfo();
				// A fixed pattern keeps the stored date independent of the user's culture.
				fi.ShortDatePattern = "MM/dd/yyyy";

				mConfig.SetValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastTry", 
					DateTime.Today.ToString( "d", fi ));

				RunLiveUpdate();
			}
		}

				
		protected bool IsArxDbxApplication(EnvDTE.Project prj)
		{
			// Only projects of this kind GUID are inspected, and all others count as not ARX/DBX.
			if(prj.Kind != "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
			{
				return false;
			}

			VCProject vcProj = (VCProject)prj.Object;
			// Configurations are 1-based, so this takes the first configuration, not the active
			// one.
			VCConfiguration vcConfig = (VCConfiguration)((IVCCollection)vcProj.Configurations).Item(1);
			VCCLCompilerTool cl = (VCCLCompilerTool)((IVCCollection)vcConfig.Tools).Item("VCCLCompilerTool");
			// A plain substring match, so any definition containing either text also counts.
			if(cl.PreprocessorDefinitions.IndexOf("_ACRXAPP") == -1
				&& cl.PreprocessorDefinitions.IndexOf("_DBXAPP") == -1)
			{
				return false;
			}

			return true;
		}

		protected string GetDependancies(EnvDTE.Project prj, string listDep)
		{
			if(!IsArxDbxApplication(prj))
			{
				// Non-ARX projects add nothing but leave the list unchanged, so recursion through
				// them still continues.
				return listDep;
			}

			string sConfiguration = prj.ConfigurationManager.ActiveConfiguration.ConfigurationName;
			VCProject vcProj = (VCProject)prj.Object;
			VCConfiguration vcConfig = 
				(VCConfiguration)((IVCCollection)vcProj.Configurations).Item(sConfiguration);
			if(vcConfig == null)
			{
				// A project without the active configuration adds nothing, like a non-ARX one.
				return listDep;
			}

			BuildDependencies bd = prj.DTE.Solution.SolutionBuild.BuildDependencies;
			// BuildDependencies is 1-based, while RequiredProjects is a 0-based array.
			for(int i=1; i<=bd.Count; i++)
			{
				BuildDependency dep = bd.Item(i);
				if(dep.Project.UniqueName != prj.UniqueName)
				{
					continue;
				}
				Array arr = (Array)dep.RequiredProjects;
				for(int j=0; j<arr.Length; j++)
				{
					EnvDTE.Project depProj = (EnvDTE.Project)arr.GetValue(j);
					// Dependencies are visited first, so their outputs are listed before this
					// project's own output.
					listDep = GetDependancies(depProj, listDep);
				}
			}
			// Prevents the same output being listed twice when several projects share a
			// dependency. The check is by substring.
			if(listDep.IndexOf(vcConfig.PrimaryOutput) == -1)
			{
				listDep = listDep + vcConfig.PrimaryOutput + "\r\n";
			}
			return listDep;
		}

		public void OnEnterRunMode(dbgEventReason Reason)
		{
			// Only a Go start writes the file. Steps and other run-mode reasons do not.
			if(Reason != dbgEventReason.dbgEventReasonGo)
			{
				return;
			}
			bool bAcadRx = (bool)mConfig.ValueAt(".//Autodesk/Wizards/ObjectARX/GenerateAcadRx");
			if(!bAcadRx)
			{
				return;
			}

			CreateAcadRx();
		}

		protected void CreateAcadRx()
		{
			Array arr = (Array)mApplicationObject.ActiveSolutionProjects;
			// Only the first selected project is used, and an empty selection throws.
			EnvDTE.Project prj = (EnvDTE.Project)arr.GetValue(0);
			string listDep = GetDependancies(prj, "");
			// With no ARX/DBX output found, no file is written and any existing one is left alone.
			if(listDep == "")
			{
				return;
			}

			string sConfiguration = prj.ConfigurationManager.ActiveConfiguration.ConfigurationName;
			VCProject vcProj = (VCProject)prj.Object;
			VCConfiguration vcConfig = 
				(VCConfiguration)((IVCCollection)vcProj.Configurations).Item(sConfiguration);
			VCDebugSettings ds = (VCDebugSettings)vcConfig.DebugSettings;
			string wks = ds.WorkingDirectory;
			if(wks == null || wks == "")
			{
				wks = mApplicationObject.Solution.FullName;
				// Falls back to the folder holding the solution file.
				wks = wks.Substring(0, wks.LastIndexOf('\\'));
			}

			byte[] info = System.Text.Encoding.Default.GetBytes(listDep);
			FileStream stm= File.Create(wks + "\\acad.rx");
			// The system code page keeps paths with accented letters. File.Create overwrites an
			// existing acad.rx.
			stm.Write(info, 0, info.Length);
			stm.Close();
		}

		private EnvDTE._dispDebuggerEvents_OnEnterRunModeEventHandler enterRunModeHandler;

		EnvDTE.DebuggerEvents debuggerEvents;

		private Thread refreshThread;
		public delegate void RunRefreshThread();

		/// <summary>
		/// Hooks Debug Go once; the debugger events object is kept so the handler stays attached.
		/// </summary>
		private void ReConnectIDEEvents()
		{
			if(enterRunModeHandler != null)
			{
				return;
			}
			debuggerEvents = mApplicationObject.Events.DebuggerEvents;
			enterRunModeHandler = new EnvDTE._dispDebuggerEvents_OnEnterRunModeEventHandler(this.OnEnterRunMode);
			((EnvDTE._dispDebuggerEvents_Event)debuggerEvents).OnEnterRunMode += enterRunModeHandler;
		}

		/// <summary>
		/// Reuses the named command from an earlier load, else adds it with the satellite bitmap,
		/// and puts its button on the toolbar and, when given, on the menu bar.
		/// </summary>
		private void CreateAddInCommand(CommandBar menuBar, CommandBar toolBar, string name, string text, int bitmapId)
		{
			Command cmd = null;
			try
			{
				cmd = mApplicationObject.Commands.Item("ArxAddInWiz.Connect." + name, -1);
			}
			catch {}
			if(cmd == null)
			{
				object[] contextGUIDS = new object[] { };
				cmd = ((Commands2)mApplicationObject.Commands).AddNamedCommand2(mAddInInstance, name, text, text,
					false, bitmapId, ref contextGUIDS,
					(int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled,
					(int)vsCommandStyle.vsCommandStylePict, vsCommandControlType.vsCommandControlTypeButton);
			}
			cmd.AddControl(toolBar, toolBar.Controls.Count + 1);
			if(menuBar != null)
			{
				cmd.AddControl(menuBar, 1);
			}
		}

		private void RefreshThread()
		{
			while(true)
			{
				// re-attach to the global ide events if we need to...
				try
				{
					ReConnectIDEEvents();
				}
				catch
				{
					Trace.WriteLine("Exception: RefreshThread");
				}
				// The loop retries reconnection every second for the add-in's lifetime. Failures
				// are only traced, so the loop keeps running.
				Thread.Sleep(1000);
			}
		}
	}//end class
}//namespace
