// Stand-in for the Visual Studio IDE window that loads the add-in: reads ArxAddInWiz.AddIn, creates
// Connect, shows its toolbar, tool windows, Toolbox and documents over the sample solution.
// Usage: ArxHost.exe [--solution file] [--exec command]... [--quit-after seconds]
// Commands for --exec: the add-in's "ArxAddInWiz.Connect.<name>", or Debug.Go, File.Save, Tools.Options,
// View.DumpTree (prints the tool windows' trees).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.Xml;
using EnvDTE;
using Extensibility;

namespace ArxHost
{
	/// <summary>
	/// Starts the host: it reads the add-in's registration file, loads its assembly, and builds the
	/// DteImpl tree and the MainForm. The form then creates the Connect class, calls OnConnection
	/// and OnStartupComplete, and runs any --exec commands two seconds apart. OnBeginShutdown and
	/// OnDisconnection are called when the form closes or the quit timer fires. Host.Ui runs widget
	/// work on the form's thread when it is called from another thread.
	/// </summary>
	public static class Host
	{
		public static DteImpl Dte;
		public static MainForm Form;
		public static AddInImpl AddIn = new AddInImpl();
		public static string OptionsClass;
		public static Assembly AddInAsm;

		public static void Ui(MethodInvoker a)
		{
			if (Form != null && Form.IsHandleCreated && Form.InvokeRequired)
				Form.Invoke(a);
			else
				a();
		}

		public static IEnumerable<CppFile> AllFiles()
		{
			foreach (ProjectImpl p in Dte.Solution.Items)
				foreach (CppFile f in p.Files)
					yield return f;
			foreach (CppFile f in Dte.Solution.Includes)
				yield return f;
		}

		public static ClassEl FindClass(string name)
		{
			foreach (CppFile f in AllFiles())
			{
				f.Parse();
				ClassEl c;
				if (f.ByName.TryGetValue(name, out c) && f.Classes.Contains(c))
					return c;
			}
			return null;
		}

		public static DocImpl OpenDoc(string path)
		{
			Buffer b = Buffer.Get(path);
			if (b.Doc == null)
				Ui(delegate { Form.AddDocument(b); });
			b.Doc.Window.Activate();
			return b.Doc;
		}

		public static void SaveDoc(DocImpl d)
		{
			File.WriteAllText(d.B.Path, d.B.Text);
			Console.WriteLine("ArxHost: saved " + d.B.Path);
			Dte.Events.DocumentEvents.Fire("DocumentSaved", d.P);
		}

		// Like the add-in's LoadBitmapResource: the first manifest resource of the satellite assembly.
		public static Bitmap SatelliteBitmap(string name)
		{
			try
			{
				Stream st = AddInAsm.GetManifestResourceStream(AddInAsm.GetManifestResourceNames()[0]);
				foreach (DictionaryEntry de in new ResourceReader(st))
					if (de.Key.ToString() == name)
						return new Bitmap((Image)de.Value);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("ArxHost: bitmap " + name + ": " + e.Message);
			}
			return null;
		}

		[STAThread]
		public static int Main(string[] args)
		{
			string exeDir = Path.GetDirectoryName(typeof(Host).Assembly.Location);
			string sln = null;
			List<string> exec = new List<string>();
			int quit = 0;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--solution") sln = args[++i];
				else if (args[i] == "--exec") exec.Add(args[++i]);
				else if (args[i] == "--quit-after") quit = int.Parse(args[++i]);
			}
			if (sln == null)
			{
				// The sample is copied to a scratch folder so that runs leave the repository clean.
				string sample = Path.GetFullPath(Path.Combine(exeDir, "../../../../sample"));
				string tmp = Path.Combine(Path.GetTempPath(), "arxhost-" + System.Diagnostics.Process.GetCurrentProcess().Id);
				Copy(sample, tmp);
				sln = Path.Combine(tmp, "Sample.arxsln");
			}
			Console.WriteLine("ArxHost: solution " + Path.GetFullPath(sln));

			// The registration file names the add-in assembly, its class and the options page.
			XmlDocument reg = new XmlDocument();
			reg.Load(Path.Combine(exeDir, "ArxAddInWiz.AddIn"));
			XmlNamespaceManager ns = new XmlNamespaceManager(reg.NameTable);
			ns.AddNamespace("e", "http://schemas.microsoft.com/AutomationExtensibility");
			string asmFile = Path.Combine(exeDir, reg.SelectSingleNode("//e:Addin/e:Assembly", ns).InnerText);
			string cls = reg.SelectSingleNode("//e:Addin/e:FullClassName", ns).InnerText;
			XmlNode opt = reg.SelectSingleNode("//e:ToolsOptionsPage//e:FullClassName", ns);
			OptionsClass = opt == null ? null : opt.InnerText;
			AddInAsm = Assembly.LoadFrom(asmFile);
			AddIn.SatelliteDllPath = Buffer.W(Path.GetFullPath(asmFile));

			Application.EnableVisualStyles();
			Dte = new DteImpl();
			Form = new MainForm();
			Dte.MainWindow = new WindowImpl();
			Dte.MainWindow.MainForm = Form;
			Dte.MainWindow.Caption = Form.Text;
			Dte.Solution = SolutionImpl.Load(sln);
			WindowImpl tb = new WindowImpl();
			tb.ObjectKind = WindowsImpl.ToolBoxGuid;
			tb.Caption = "Toolbox";
			tb.Object = Dte.ToolWindows.ToolBox;
			Dte.Windows.Items.Add(tb);
			Form.Init(AddInAsm, cls, exec, quit);
			Application.Run(Form);
			return 0;
		}

		static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string f in Directory.GetFiles(from))
				File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
			foreach (string d in Directory.GetDirectories(from))
				Copy(d, Path.Combine(to, Path.GetFileName(d)));
		}
	}

	public class MainForm : Form
	{
		public Panel Bars = new Panel();
		public TreeView ToolBox = new TreeView();
		public TreeView SolutionTree = new TreeView();
		TabControl docs = new TabControl();
		TabControl tools = new TabControl();
		IDTExtensibility2 connect;
		IDTCommandTarget target;
		Type connectType;
		Assembly asm;
		string cls;
		List<string> exec;
		int quit;

		public MainForm()
		{
			Text = "ArxHost - ObjectARX add-in host";
			Size = new Size(1250, 800);
			docs.Dock = DockStyle.Fill;
			tools.Dock = DockStyle.Right;
			tools.Width = 360;
			Panel left = new Panel();
			left.Dock = DockStyle.Left;
			left.Width = 220;
			SolutionTree.Dock = DockStyle.Fill;
			ToolBox.Dock = DockStyle.Bottom;
			ToolBox.Height = 250;
			ToolBox.ShowNodeToolTips = true;
			left.Controls.Add(SolutionTree);
			left.Controls.Add(ToolBox);
			MenuStrip menu = new MenuStrip();
			ToolStripMenuItem file = new ToolStripMenuItem("File");
			file.DropDownItems.Add("Save", null, delegate { RunCommand("File.Save"); });
			file.DropDownItems.Add("Exit", null, delegate { Close(); });
			ToolStripMenuItem debug = new ToolStripMenuItem("Debug");
			debug.DropDownItems.Add("Go", null, delegate { RunCommand("Debug.Go"); });
			ToolStripMenuItem toolsMenu = new ToolStripMenuItem("Tools");
			toolsMenu.DropDownItems.Add("Options...", null, delegate { RunCommand("Tools.Options"); });
			menu.Items.AddRange(new ToolStripItem[] { file, debug, toolsMenu });
			Bars.Dock = DockStyle.Top;
			Bars.AutoSize = true;
			Bars.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			Controls.Add(docs);
			Controls.Add(tools);
			Controls.Add(left);
			Controls.Add(Bars);
			Controls.Add(menu);
			MainMenuStrip = menu;
			SolutionTree.DoubleClick += delegate
			{
				if (SolutionTree.SelectedNode != null && SolutionTree.SelectedNode.Tag is string)
					Host.OpenDoc((string)SolutionTree.SelectedNode.Tag);
			};
		}

		public void Init(Assembly a, string c, List<string> e, int q)
		{
			asm = a; cls = c; exec = e; quit = q;
			foreach (ProjectImpl p in Host.Dte.Solution.Items)
			{
				TreeNode n = SolutionTree.Nodes.Add(p.Name);
				foreach (ItemImpl it in p.ProjectItems.Items)
					n.Nodes.Add(it.Name).Tag = it.Path;
				n.Expand();
			}
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			if (quit > 0)
			{
				Timer t = new Timer();
				t.Interval = quit * 1000;
				t.Tick += delegate { t.Stop(); Shutdown(); Environment.Exit(0); };
				t.Start();
			}
			Array custom = new object[0];
			connectType = asm.GetType(cls);
			object obj = Activator.CreateInstance(connectType);
			connect = (IDTExtensibility2)obj;
			target = (IDTCommandTarget)obj;
			Console.WriteLine("ArxHost: OnConnection " + cls);
			connect.OnConnection(Host.Dte.P, ext_ConnectMode.ext_cm_Startup, Host.AddIn.P, ref custom);
			Host.AddIn.Object = obj;
			connect.OnStartupComplete(ref custom);
			Console.WriteLine("ArxHost: OnStartupComplete done");
			// The --exec commands run one by one, two seconds apart, so background work can finish.
			Timer next = new Timer();
			next.Interval = 2000;
			next.Tick += delegate
			{
				if (exec.Count == 0) { next.Stop(); return; }
				string name = exec[0];
				exec.RemoveAt(0);
				RunCommand(name);
			};
			if (exec.Count > 0)
			{
				RunCommand(exec[0]);
				exec.RemoveAt(0);
				next.Start();
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			Shutdown();
			base.OnFormClosing(e);
		}

		void Shutdown()
		{
			if (connect != null)
			{
				Array custom = new object[0];
				Console.WriteLine("ArxHost: OnBeginShutdown, OnDisconnection");
				connect.OnBeginShutdown(ref custom);
				connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
				connect = null;
			}
		}

		public void RunCommand(string name)
		{
			Console.WriteLine("ArxHost: command " + name);
			try
			{
				// Debug.Go only raises OnEnterRunMode on the debugger events; no program is
				// started or debugged, unlike the IDE's Debug.Go.
				if (name == "Debug.Go")
					Host.Dte.Events.DebuggerEvents.Fire("OnEnterRunMode", dbgEventReason.dbgEventReasonGo);
				else if (name == "File.Save")
				{
					if (Host.Dte.Active != null)
						Host.SaveDoc(Host.Dte.Active);
				}
				else if (name == "Tools.Options")
					ShowOptions();
				else if (name == "View.DumpTree")
					DumpTrees(tools);
				else
				{
					vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
					object text = null;
					target.QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
					Console.WriteLine("ArxHost: QueryStatus " + name + " -> " + status);
					if ((status & vsCommandStatus.vsCommandStatusEnabled) == 0)
						return;
					object varIn = null, varOut = null;
					bool handled = false;
					target.Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
					Console.WriteLine("ArxHost: Exec " + name + " -> handled=" + handled);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("ArxHost: " + name + " failed: " + e);
			}
		}

		// Expands and prints the trees of the tool windows, so runs can be checked from a terminal.
		// The add-in fills an expanded node later from a worker thread (one node at a time), so each
		// node is expanded alone, as a user does, and events are pumped until it is filled.
		void DumpTrees(Control c)
		{
			TreeView t = c as TreeView;
			if (t != null)
				foreach (TreeNode n in t.Nodes)
					Dump(n, "  ");
			foreach (Control child in c.Controls)
				DumpTrees(child);
		}

		static void Dump(TreeNode n, string indent)
		{
			Console.WriteLine("ArxHost: tree " + indent + n.Text + (n.ForeColor == Color.Red ? " [red]" : ""));
			if (n.Nodes.Count > 0 && indent.Length < 20)
			{
				n.Expand();
				for (int i = 0; i < 50 && n.Nodes.Count > 0 && n.Nodes[0].Text.StartsWith("Loading node"); i++)
				{
					Application.DoEvents();
					System.Threading.Thread.Sleep(100);
				}
			}
			for (int i = 0; i < n.Nodes.Count; i++)
				Dump(n.Nodes[i], indent + "  ");
		}

		// Tools.Options: the registered page in a dialog; OK calls OnOK, Cancel OnCancel.
		public void ShowOptions()
		{
			Control page = (Control)asm.CreateInstance(Host.OptionsClass);
			IDTToolsOptionsPage p = page as IDTToolsOptionsPage;
			if (p != null)
				p.OnAfterCreated((EnvDTE.DTE)Host.Dte.P);
			Form dlg = new Form();
			dlg.Text = "Options - " + Host.OptionsClass;
			dlg.Size = new Size(520, 440);
			page.Dock = DockStyle.Fill;
			Panel bottom = new Panel();
			bottom.Dock = DockStyle.Bottom;
			bottom.Height = 36;
			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.Location = new Point(330, 6);
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.Location = new Point(420, 6);
			bottom.Controls.Add(ok);
			bottom.Controls.Add(cancel);
			dlg.Controls.Add(page);
			dlg.Controls.Add(bottom);
			dlg.AcceptButton = ok;
			dlg.CancelButton = cancel;
			DialogResult r = dlg.ShowDialog(this);
			Console.WriteLine("ArxHost: Tools.Options -> " + r);
			if (p != null)
			{
				if (r == DialogResult.OK) p.OnOK();
				else p.OnCancel();
			}
			dlg.Dispose();
		}

		public TabPage AddToolWindow(string caption, Control c, TabPage page)
		{
			if (page == null)
			{
				page = new TabPage(caption);
				tools.TabPages.Add(page);
			}
			page.Controls.Clear();
			c.Dock = DockStyle.Fill;
			page.Controls.Add(c);
			tools.SelectedTab = page;
			Console.WriteLine("ArxHost: tool window " + caption + " (" + c.GetType().FullName + ")");
			return page;
		}

		public void AddDocument(Buffer b)
		{
			TextBox box = new TextBox();
			box.Multiline = true;
			box.ScrollBars = ScrollBars.Both;
			box.WordWrap = false;
			box.AcceptsTab = true;
			box.HideSelection = false;
			box.Font = new Font(FontFamily.GenericMonospace, 9);
			box.Dock = DockStyle.Fill;
			TabPage page = new TabPage(Path.GetFileName(b.Path));
			page.Controls.Add(box);
			docs.TabPages.Add(page);
			DocImpl d = new DocImpl(b, box);
			foreach (ProjectImpl p in Host.Dte.Solution.Items)
				foreach (ItemImpl it in p.ProjectItems.Items)
					if (it.Code.B == b) d.Item = it;
			d.Window = new WindowImpl();
			d.Window.Doc = d;
			d.Window.Page = page;
			d.Window.Caption = page.Text;
			Host.Dte.Windows.Items.Add(d.Window);
			Console.WriteLine("ArxHost: opened " + b.Path);
		}
	}
}
