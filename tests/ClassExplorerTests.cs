/*
 * Drives the add-in's Connect object and the Class Explorer control against a copied sample
 * solution. The constructor copies the sample into a folder named per instance and sets up the
 * host, its form, the solution and the add-in paths; xUnit builds a new instance for each test, so
 * each test works on its own copy. Find and Open search and expand the tree while pumping window
 * messages as nodes fill in. Load creates the control's handle, loads the explorer and returns its
 * tree view.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ArxHost;
using EnvDTE;
using Extensibility;
using Xunit;

namespace ArxAddInWiz.Tests
{
	// Debug Go through Connect, and implementing a base method from the Class Explorer's tree, over
	// the stand-in host and a copy of the sample solution.
	public class ClassExplorerTests
	{
		string dir = Path.Combine(Path.GetTempPath(), "arxce-" + Guid.NewGuid().ToString("N"));

		public ClassExplorerTests()
		{
			string sample = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the output folder until an ancestor holds the sample.
			while (!Directory.Exists(Path.Combine(sample, "stubs/sample")))
				sample = Path.GetDirectoryName(sample);
			sample = Path.Combine(sample, "stubs/sample");
			foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
			{
				string to = Path.Combine(dir, f.Substring(sample.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(f, to);
			}
			Host.Dte = new DteImpl();
			Host.Form = new MainForm();
			Host.Dte.Solution = SolutionImpl.Load(Path.Combine(dir, "Sample.arxsln"));
			Host.AddInAsm = typeof(Connect).Assembly;
			Host.AddIn.SatelliteDllPath = ArxHost.Buffer.W(typeof(Connect).Assembly.Location);
		}

		[Fact]
		public void DebugGoWritesAcadRxWithTheDbxThenTheArx()
		{
			new XmlConfigurator.XmlConfig("Autodesk", Connect.AddInProductName, "Settings")
				.SetValueAt(".//Autodesk/Wizards/ObjectARX/GenerateAcadRx", true);
			Connect connect = new Connect();
			Array custom = new object[0];
			connect.OnConnection(Host.Dte.P, ext_ConnectMode.ext_cm_Startup, Host.AddIn.P, ref custom);
			System.Threading.Thread.Sleep(1500);
			// Raises the debugger's enter-run-mode event with reason Go, as starting a debug
			// session does.
			Host.Dte.Events.DebuggerEvents.Fire("OnEnterRunMode", dbgEventReason.dbgEventReasonGo);
			connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

			// Splitting on CRLF with empty entries dropped keeps a trailing line break from
			// counting as a line; the dbx must come before the arx.
			string[] lines = File.ReadAllText(Path.Combine(dir, "run/acad.rx")).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(2, lines.Length);
			Assert.EndsWith("\\SampleDbx\\Debug\\SampleDbx.dbx", lines[0]);
			Assert.EndsWith("\\SampleArx\\Debug\\SampleArx.arx", lines[1]);
		}

		static TreeNode Find(TreeNodeCollection nodes, string text)
		{
			foreach (TreeNode n in nodes)
			{
				// Depth first in tree order: a node is checked before its children and the first
				// match wins; null when no node has the text.
				TreeNode found = n.Text == text ? n : Find(n.Nodes, text);
				if (found != null)
					return found;
			}
			return null;
		}

		// Expands a node as a user does, once it is there, and waits until the control has filled it.
		static TreeNode Open(TreeNodeCollection nodes, string text)
		{
			TreeNode n = null;
			// Up to 100 rounds of 100 ms, continuing while the node is not found or its first
			// child is still a Loading placeholder; once the rounds run out it can return null or
			// a node that is still loading.
			for (int i = 0; i < 100 && (n == null || n.Nodes.Count > 0 && n.Nodes[0].Text.StartsWith("Loading")); i++)
			{
				// Expands the node only the first time it is found.
				if (n == null && (n = Find(nodes, text)) != null)
					n.Expand();
				// Processes pending window messages so the control's updates on this thread take
				// effect.
				Application.DoEvents();
				System.Threading.Thread.Sleep(100);
			}
			return n;
		}

		static TreeView Load(ClassExplorerCtrl ctrl)
		{
			// Reading Handle creates the control's window handle before the explorer is loaded.
			IntPtr handle = ctrl.Handle;
			ctrl.LoadClassExplorer((_DTE)Host.Dte.P, Host.AddIn.SatelliteDllPath);
			TreeView tree = null;
			foreach (Control c in ctrl.Controls)
				if (c is TreeView) tree = (TreeView)c;
			return tree;
		}

		[Fact]
		public void ImplementsABaseMethodAsAnOverrideInTheClass()
		{
			ClassExplorerCtrl ctrl = new ClassExplorerCtrl();
			TreeView tree = Load(ctrl);
			TreeNode cls = Open(Open(tree.Nodes, "SampleDbx").Nodes, "CSampleEntity");
			// Project, class, its Base classes folder, the base class, then the method with its
			// parameter list as the node shows it.
			TreeNode method = Open(Open(Open(cls.Nodes, "Base classes").Nodes, "AcDbEntity").Nodes, "subViewportDraw (AcGiViewportDraw*)");
			ctrl.ImplementMethodToClass(method);
			ctrl.Dispose();

			// The header gains a virtual declaration, and the cpp a body that calls the base
			// method with the same argument.
			Assert.Contains("virtual void subViewportDraw (AcGiViewportDraw* mode) ;", File.ReadAllText(Path.Combine(dir, "SampleDbx/SampleEntity.h")));
			string cpp = File.ReadAllText(Path.Combine(dir, "SampleDbx/SampleEntity.cpp"));
			Assert.Contains("void CSampleEntity::subViewportDraw (AcGiViewportDraw* mode) {", cpp);
			Assert.Contains("AcDbEntity::subViewportDraw (mode) ;", cpp);
		}

		// Renaming the class of the first project and saving while the tree is scrolled down to the
		// second: the refresh finds the first project's node and drops the class node that no longer
		// resolves.
		[Fact]
		public void SavingARenamedClassReplacesItsNodeWhileTheTreeIsScrolled()
		{
			ClassExplorerCtrl ctrl = new ClassExplorerCtrl();
			TreeView tree = Load(ctrl);
			TreeNode arx = Open(tree.Nodes, "SampleArx");
			Open(arx.Nodes, "CSampleArxApp");
			// Scrolls so that the first project's node sits above the visible part of the tree.
			tree.TopNode = Open(tree.Nodes, "SampleDbx");
			Assert.Equal("SampleDbx", tree.TopNode.Text);
			DocImpl doc = Host.OpenDoc(Path.Combine(dir, "SampleArx/acrxEntryPoint.cpp"));
			// Replaces the whole buffer, changing only the class name.
			doc.B.Replace(0, doc.B.Text.Length, doc.B.Text.Replace("class CSampleArxApp ", "class CSampleApp "));
			Host.SaveDoc(doc);
			// Waits up to 5 seconds for the refresh to bring in the renamed class.
			for (int i = 0; i < 50 && Find(arx.Nodes, "CSampleApp") == null; i++)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(100);
			}
			ctrl.Dispose();

			// One child only: the node with the old name is gone rather than kept beside the new
			// one.
			Assert.Equal(1, arx.Nodes.Count);
			Assert.Equal("CSampleApp", arx.Nodes[0].Text);
		}

		// Right-clicking the empty tree once the solution is closed.
		[Fact]
		public void TheContextMenuOfTheEmptyTreeAfterTheSolutionClosedIsEmpty()
		{
			ClassExplorerCtrl ctrl = new ClassExplorerCtrl();
			TreeView tree = Load(ctrl);
			Open(tree.Nodes, "SampleArx");
			Host.Dte.Events.SolutionEvents.Fire("AfterClosing");
			// Shows the menu over the emptied tree at a point inside it; after the close event
			// neither the tree nor the menu may hold anything.
			tree.ContextMenu.Show(tree, new System.Drawing.Point(5, 5));
			ctrl.Dispose();

			Assert.Empty(tree.Nodes);
			Assert.Empty(tree.ContextMenu.MenuItems);
		}
	}
}
