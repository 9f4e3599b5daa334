// Stand-in for the Visual Studio automation model (EnvDTE/EnvDTE80 _DTE/DTE2 and what hangs from
// it, the CommandBars and the VC project engine objects), with only the members that the
// add-in calls. Each class is reached through a Stub (Proxy.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using EnvDTE;

namespace ArxHost
{
	/// <summary>
	/// Builds the automation object tree that the add-in walks from the DTE root. Commands and
	/// command bars become toolbar buttons on the host form, and tool windows and Toolbox tabs
	/// become tab pages and tree nodes. SolutionImpl.Load reads the plain text solution into
	/// projects, items and build dependencies. Widget work goes through Host.Ui so that it runs on
	/// the form's thread.
	/// </summary>
	public class DteImpl : Impl
	{
		public override string Ifaces { get { return "_DTE DTE DTE2"; } }
		public CommandsImpl Commands = new CommandsImpl();
		public Coll CommandBars = new Coll("_CommandBars CommandBars");
		public WindowsImpl Windows = new WindowsImpl();
		public EventsImpl Events = new EventsImpl();
		public SolutionImpl Solution;
		public ItemOpsImpl ItemOperations = new ItemOpsImpl();
		public WindowImpl MainWindow;
		public ToolWindowsImpl ToolWindows = new ToolWindowsImpl();
		public DocImpl Active;
		/// <summary>
		/// Version is a fixed string here, whereas the real DTE reports the version of the running
		/// IDE.
		/// </summary>
		public string Version { get { return "8.0"; } }
		public string Name { get { return "ArxHost"; } }
		public object Application { get { return this; } }
		public object DTE { get { return this; } }
		public object ActiveDocument { get { return Active; } }
		public object ActiveWindow { get { return Active != null ? (object)Active.Window : MainWindow; } }

		// The projects of the solution's first project line is the selection in Solution Explorer.
		public object ActiveSolutionProjects
		{
			get
			{
				object[] a = new object[Solution.Startup == null ? 0 : 1];
				if (a.Length == 1)
					a[0] = Solution.Startup.P;
				return a;
			}
		}

		/// <summary>
		/// The args string is only printed and never reaches RunCommand, and every other name goes
		/// to the host's own command runner, unlike the real ExecuteCommand, which runs any
		/// registered IDE command with its arguments.
		/// </summary>
		public void ExecuteCommand(string name, string args)
		{
			Console.WriteLine("ArxHost: ExecuteCommand " + name + " " + args);
			if (name == "Tools.Options")
				Host.Form.ShowOptions();
			else
				Host.Form.RunCommand(name);
		}

		/// <summary>
		/// No wizard runs here: the path and context are printed and wizardResultSuccess is
		/// returned every time, whereas the real LaunchWizard runs the wizard that the path names
		/// and returns its result.
		/// </summary>
		public object LaunchWizard(string path, ref object context)
		{
			Console.WriteLine("ArxHost: LaunchWizard " + path + " [" + string.Join(", ", Array.ConvertAll((object[])context, o => Convert.ToString(o))) + "]");
			return wizardResult.wizardResultSuccess;
		}
	}

	public class AddInImpl : Impl
	{
		public override string Ifaces { get { return "AddIn"; } }
		public string SatelliteDllPath;
		public string ProgID = "ArxAddInWiz.Connect";
		public string Name = "ArxAddInWiz";
		public string Description = "";
		public bool Connected = true;
		public object Object;
		public object DTE { get { return Host.Dte; } }
	}

	public class CommandsImpl : Coll
	{
		public CommandsImpl() : base("Commands Commands2") { }
		/// <summary>
		/// The id argument is ignored here, so a command is matched by its full name alone.
		/// </summary>
		public object Item(object index, int id)
		{
			foreach (CommandImpl c in Items)
				if (c.Name == Convert.ToString(index))
					return c;
			throw new ArgumentException("no command " + index);
		}
		/// <summary>
		/// Only the name, text and bitmap are kept; the tooltip, mso flag, context GUIDs, status,
		/// style and control type are ignored, unlike the real AddNamedCommand2.
		/// </summary>
		public object AddNamedCommand2(object addIn, string name, string text, string tip, bool mso, object bitmap,
			ref object contextGuids, int status, int style, object controlType)
		{
			CommandImpl c = new CommandImpl();
			c.Name = U<AddInImpl>(addIn).ProgID + "." + name;
			c.Text = text;
			c.Bitmap = Convert.ToInt32(bitmap);
			Items.Add(c);
			return c;
		}
		/// <summary>
		/// The type, parent and position are ignored here: every bar becomes a strip docked at the
		/// top of the host form.
		/// </summary>
		public object AddCommandBar(string name, object type, object parent, int position)
		{
			CommandBarImpl bar = new CommandBarImpl(name);
			Host.Dte.CommandBars.Items.Add(bar);
			return bar;
		}
	}

	public class CommandImpl : Impl
	{
		public override string Ifaces { get { return "Command"; } }
		public string Name;
		public string Text;
		public int Bitmap;
		public string Guid = "{1E58696E-C90F-11D2-AAB2-00C04F688DDE}";
		public int ID = 1;
		public bool IsAvailable = true;
		public object AddControl(object owner, int position)
		{
			return U<CommandBarImpl>(owner).AddButton(this);
		}
	}

	public class CommandBarImpl : Impl
	{
		public override string Ifaces { get { return "CommandBar"; } }
		public string Name;
		public object Protection, Position;
		public bool Visible;
		public Coll Controls = new Coll("CommandBarControls");
		public ToolStrip Strip;
		public CommandBarImpl(string name)
		{
			Name = name;
			Host.Ui(delegate
			{
				Strip = new ToolStrip();
				Strip.Items.Add(new ToolStripLabel(name + ":"));
				Strip.Dock = DockStyle.Top;
				Host.Form.Bars.Controls.Add(Strip);
			});
		}
		public object AddButton(CommandImpl cmd)
		{
			ControlImpl c = new ControlImpl();
			c.Caption = cmd.Text;
			Controls.Items.Add(c);
			Host.Ui(delegate
			{
				ToolStripButton b = new ToolStripButton(cmd.Text);
				b.ToolTipText = cmd.Name;
				Bitmap bmp = Host.SatelliteBitmap(cmd.Bitmap.ToString());
				if (bmp != null)
				{
					b.Image = bmp;
					b.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
				}
				b.Click += delegate { Host.Form.RunCommand(cmd.Name); };
				Strip.Items.Add(b);
			});
			return c;
		}
	}

	public class ControlImpl : Impl
	{
		public override string Ifaces { get { return "CommandBarControl CommandBarButton"; } }
		public string Caption;
		public bool Visible = true;
		public object Style;
	}

	public class WindowsImpl : Coll
	{
		public WindowsImpl() : base("Windows Windows2") { }
		public const string ToolBoxGuid = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}";

		public override object Item(object index)
		{
			ItemImpl item = U<ItemImpl>(index);
			if (item != null)
				return Host.OpenDoc(item.Path).Window;
			foreach (WindowImpl w in Items)
				if (w.ObjectKind == Convert.ToString(index) || w.Caption == Convert.ToString(index))
					return w;
			return base.Item(index);
		}

		public object CreateToolWindow2(object addIn, string path, string progId, string caption, string guid, ref object ctl)
		{
			Assembly asm = Assembly.LoadFrom(path.Replace('\\', '/'));
			Control c = (Control)asm.CreateInstance(progId);
			ctl = c;
			WindowImpl w = null;
			foreach (WindowImpl old in Items)
				if (old.ObjectKind == guid)
					w = old;
			if (w == null)
			{
				w = new WindowImpl();
				w.ObjectKind = guid;
				w.Caption = caption;
				Items.Add(w);
			}
			w.Object = c;
			w.Page = Host.Form.AddToolWindow(caption, c, w.Page);
			return w;
		}
	}

	public class WindowImpl : Impl
	{
		public override string Ifaces { get { return "Window Window2"; } }
		public string Caption;
		public string ObjectKind = "";
		public object Object;
		public DocImpl Doc;
		public TabPage Page;
		public Form MainForm;
		public bool Visible = true;
		public string Kind { get { return Doc != null ? "Document" : "Tool"; } }
		public object Document { get { return Doc; } }
		public object DTE { get { return Host.Dte; } }
		public object ProjectItem { get { return Doc == null ? null : Doc.Item; } }
		// The IDE's main window is a native window, not a Windows Forms control.
		static IntPtr mainNative;
		public IntPtr HWnd
		{
			get
			{
				IntPtr h = IntPtr.Zero;
				Host.Ui(delegate
				{
					if (MainForm != null && mainNative == IntPtr.Zero)
					{
						NativeWindow w = new NativeWindow();
						w.CreateHandle(new CreateParams() { Caption = "" });
						mainNative = w.Handle;
						w.ReleaseHandle();
					}
					h = MainForm != null ? mainNative : Page.Handle;
				});
				return h;
			}
		}
		public void set_Visible(bool v) { Visible = v; if (v) Activate(); }
		/// <summary>
		/// Does nothing here, so the tab picture never changes.
		/// </summary>
		public void SetTabPicture(object pic) { }
		public void SetFocus() { Activate(); }
		public void Activate()
		{
			Host.Ui(delegate
			{
				if (Page != null && Page.Parent is TabControl)
					((TabControl)Page.Parent).SelectedTab = Page;
			});
			if (Doc != null)
				Host.Dte.Active = Doc;
		}
		/// <summary>
		/// Does nothing here, so the window stays open and save is ignored, unlike the real
		/// Window.Close.
		/// </summary>
		public void Close(object save) { }
	}

	public class ToolWindowsImpl : Impl
	{
		public override string Ifaces { get { return "ToolWindows"; } }
		public ToolBoxImpl ToolBox = new ToolBoxImpl();
	}

	public class ToolBoxImpl : Impl
	{
		public override string Ifaces { get { return "ToolBox"; } }
		public TabsImpl ToolBoxTabs = new TabsImpl();
		public object DTE { get { return Host.Dte; } }
	}

	public class TabsImpl : Coll
	{
		public TabsImpl() : base("ToolBoxTabs ToolBoxTabs2") { }
		public object Add(string name)
		{
			TabImpl t = new TabImpl();
			t.Name = name;
			Items.Add(t);
			Host.Ui(delegate { t.Node = Host.Form.ToolBox.Nodes.Add(name); });
			Console.WriteLine("ArxHost: Toolbox tab " + name);
			return t;
		}
	}

	public class TabImpl : Impl
	{
		public override string Ifaces { get { return "ToolBoxTab ToolBoxTab2"; } }
		public string Name;
		public TreeNode Node;
		public ToolBoxItemsImpl ToolBoxItems;
		public TabImpl() { ToolBoxItems = new ToolBoxItemsImpl(this); }
		public void Activate() { Host.Ui(delegate { Node.Expand(); }); }
		public void Delete() { Host.Dte.ToolWindows.ToolBox.ToolBoxTabs.Items.Remove(this); Host.Ui(delegate { Node.Remove(); }); }
		public object DTE { get { return Host.Dte; } }
	}

	public class ToolBoxItemsImpl : Coll
	{
		TabImpl Tab;
		public ToolBoxItemsImpl(TabImpl tab) : base("ToolBoxItems") { Tab = tab; }
		public object Add(string name, object data, object format)
		{
			ToolBoxItemImpl i = new ToolBoxItemImpl();
			i.Name = name;
			i.Data = data;
			i.Tab = Tab;
			Items.Add(i);
			Host.Ui(delegate { i.Node = Tab.Node.Nodes.Add(name); i.Node.ToolTipText = Convert.ToString(data); });
			Console.WriteLine("ArxHost: Toolbox item " + Tab.Name + "/" + name);
			return i;
		}
	}

	public class ToolBoxItemImpl : Impl
	{
		public override string Ifaces { get { return "ToolBoxItem"; } }
		public string Name;
		public object Data;
		public TabImpl Tab;
		public TreeNode Node;
		public void Delete() { Tab.ToolBoxItems.Items.Remove(this); Host.Ui(delegate { Node.Remove(); }); }
		public void Select() { Host.Ui(delegate { Node.TreeView.SelectedNode = Node; }); }
	}

	public class EvImpl : Impl
	{
		string kinds;
		public EvImpl(string k) { kinds = k; }
		public override string Ifaces { get { return kinds; } }
	}

	public class EventsImpl : Impl
	{
		public override string Ifaces { get { return "Events Events2"; } }
		public EvImpl DebuggerEvents = new EvImpl("DebuggerEvents _dispDebuggerEvents_Event");
		public EvImpl SolutionEvents = new EvImpl("SolutionEvents _dispSolutionEvents_Event");
		public EvImpl SolutionItemsEvents = new EvImpl("ProjectItemsEvents _dispProjectItemsEvents_Event");
		public EvImpl DocumentEvents = new EvImpl("DocumentEvents _dispDocumentEvents_Event");
		public EvImpl CommandEvents = new EvImpl("CommandEvents _dispCommandEvents_Event");
		public EvImpl BuildEvents = new EvImpl("BuildEvents _dispBuildEvents_Event");
		/// <summary>
		/// The document and command arguments are ignored and the single shared event object is
		/// returned, whereas the real Events properties give an object limited to that document or
		/// command.
		/// </summary>
		public object get_DocumentEvents(object doc) { return DocumentEvents; }
		public object get_CommandEvents(string guid, int id) { return CommandEvents; }
	}

	public class ItemOpsImpl : Impl
	{
		public override string Ifaces { get { return "ItemOperations"; } }
		public object OpenFile(string path, string viewKind) { return Host.OpenDoc(path).Window; }
		public bool IsFileOpen(string path, string viewKind) { Buffer b = Buffer.Get(path); return b.Doc != null; }
	}

	public class SolutionImpl : Coll
	{
		public string FullName;
		public ProjectImpl Startup;
		public SolutionBuildImpl SolutionBuild = new SolutionBuildImpl();
		public List<CppFile> Includes = new List<CppFile>();
		public SolutionImpl() : base("Solution _Solution Solution2") { }
		public object Projects { get { return this; } }
		public bool IsOpen { get { return true; } }
		public object DTE { get { return Host.Dte; } }
		public string FileName { get { return FullName; } }

		// Plain text solution: "project <name>" then indented "defines", "output", "workdir",
		// "depends", "file" lines; "include <header>" for SDK headers outside the projects.
		public static SolutionImpl Load(string path)
		{
			SolutionImpl s = new SolutionImpl();
			s.FullName = Buffer.W(Buffer.N(path));
			string dir = Path.GetDirectoryName(Buffer.N(path));
			ProjectImpl p = null;
			Dictionary<ProjectImpl, List<string>> deps = new Dictionary<ProjectImpl, List<string>>();
			foreach (string raw in File.ReadAllLines(Buffer.N(path)))
			{
				string line = raw.Trim();
				if (line == "" || line.StartsWith("#"))
					continue;
				int sp = line.IndexOf(' ');
				string key = sp < 0 ? line : line.Substring(0, sp);
				string val = sp < 0 ? "" : line.Substring(sp + 1).Trim();
				string full = Buffer.W(Path.Combine(dir, val.Replace('\\', '/')));
				switch (key)
				{
					case "project":
						p = new ProjectImpl(val, Buffer.W(Path.Combine(dir, val, val + ".vcproj")));
						s.Items.Add(p);
						deps[p] = new List<string>();
						if (s.Startup == null) s.Startup = p;
						break;
					case "defines": p.Cl.PreprocessorDefinitions = val; break;
					case "output": p.Cfg.PrimaryOutput = full; break;
					case "workdir": p.Cfg.DebugSettings.WorkingDirectory = full; Directory.CreateDirectory(Buffer.N(full)); break;
					case "depends": deps[p].Add(val); break;
					case "file": p.AddFile(full); break;
					case "include": s.Includes.Add(new CppFile(Buffer.Get(full), null, null)); break;
				}
			}
			foreach (ProjectImpl pr in deps.Keys)
			{
				BuildDepImpl d = new BuildDepImpl();
				d.Project = pr;
				List<object> req = new List<object>();
				foreach (string n in deps[pr])
					req.Add(s.Find(n).P);
				d.RequiredProjects = req.ToArray();
				d.Name = pr.Name;
				s.SolutionBuild.BuildDependencies.Items.Add(d);
			}
			return s;
		}
	}

	public class SolutionBuildImpl : Impl
	{
		public override string Ifaces { get { return "SolutionBuild SolutionBuild2"; } }
		public Coll BuildDependencies = new Coll("BuildDependencies");
	}

	public class BuildDepImpl : Impl
	{
		public override string Ifaces { get { return "BuildDependency"; } }
		public string Name;
		public ProjectImpl Project;
		public object RequiredProjects;
	}

	public class ProjectImpl : Impl
	{
		public override string Ifaces { get { return "Project"; } }
		public string Name;
		public string FullName;
		public string Kind = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
		public Coll ProjectItems = new Coll("ProjectItems");
		public CodeModelImpl CodeModel;
		public VcProjImpl VcProject = new VcProjImpl();
		public CfgMgrImpl ConfigurationManager = new CfgMgrImpl();
		public VcCfgImpl Cfg;
		public VcToolImpl Cl;
		public List<CppFile> Files = new List<CppFile>();
		public ProjectImpl(string name, string fullName)
		{
			Name = name;
			FullName = fullName;
			CodeModel = new CodeModelImpl(this);
			Cfg = new VcCfgImpl();
			Cl = (VcToolImpl)Cfg.Tools.Items[0];
			VcProject.Configurations.Items.Add(Cfg);
			VcProject.Name = name;
			ProjectItems.Parent = this;
		}
		public string UniqueName { get { return Name + "\\" + Name + ".vcproj"; } }
		public string FileName { get { return FullName; } }
		public object Object { get { return VcProject; } }
		public object DTE { get { return Host.Dte; } }
		public void AddFile(string path)
		{
			ItemImpl it = new ItemImpl(this, path);
			ProjectItems.Items.Add(it);
			Files.Add(it.Code);
		}
	}

	public class ItemImpl : Impl
	{
		public override string Ifaces { get { return "ProjectItem"; } }
		public ProjectImpl Project;
		public string Path;
		public CppFile Code;
		public FileCodeModelImpl FileCodeModel;
		public ItemImpl(ProjectImpl p, string path)
		{
			Project = p;
			Path = path;
			Code = new CppFile(Buffer.Get(path), p, this);
			FileCodeModel = new FileCodeModelImpl(Code);
		}
		public string Name { get { return System.IO.Path.GetFileName(Buffer.N(Path)); } }
		public string Kind { get { return "{6BB5F8EE-4483-11D3-8BCF-00C04F8EC28C}"; } }
		public object ContainingProject { get { return Project; } }
		public object ProjectItems { get { return null; } }
		public object Collection { get { return Project.ProjectItems; } }
		public short FileCount { get { return 1; } }
		public string get_FileNames(short i) { return Path; }
		public object Document { get { return Code.B.Doc; } }
		public object DTE { get { return Host.Dte; } }
		public object Open(string viewKind) { return Host.OpenDoc(Path).Window; }
		public bool get_IsOpen(string viewKind) { return Code.B.Doc != null; }
	}

	public class CfgMgrImpl : Impl
	{
		public override string Ifaces { get { return "ConfigurationManager"; } }
		public CfgImpl ActiveConfiguration = new CfgImpl();
	}

	public class CfgImpl : Impl
	{
		public override string Ifaces { get { return "Configuration"; } }
		public string ConfigurationName = "Debug";
		public string PlatformName = "Win32";
	}

	public class VcProjImpl : Impl
	{
		public override string Ifaces { get { return "VCProject"; } }
		public string Name;
		public Coll Configurations = new Coll("IVCCollection");
	}

	public class VcCfgImpl : Impl
	{
		public override string Ifaces { get { return "VCConfiguration"; } }
		public string Name = "Debug";
		public string ConfigurationName = "Debug";
		public string PrimaryOutput = "";
		public Coll Tools = new Coll("IVCCollection");
		public VcDebugImpl DebugSettings = new VcDebugImpl();
		public VcCfgImpl() { Tools.Items.Add(new VcToolImpl()); }
	}

	public class VcToolImpl : Impl
	{
		public override string Ifaces { get { return "VCCLCompilerTool"; } }
		public string Name = "VCCLCompilerTool";
		public string ToolName = "VCCLCompilerTool";
		public string PreprocessorDefinitions = "";
	}

	public class VcDebugImpl : Impl
	{
		public override string Ifaces { get { return "VCDebugSettings"; } }
		public string WorkingDirectory = "";
		public string Command = "";
	}
}
