using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace ArxAddInWiz
{
	/// <summary>
	/// Edits the ARX commands and ADS symbols of the selected projects' ArxCmdDefs. The cells are
	/// edited in place by ArxCmdsListCtrl and copied back into the definitions (with their state
	/// flags) when OK is pressed, when a row is double-clicked or when another project is picked.
	/// Add and Delete change the definitions at once; ArxCmds writes nothing on Cancel.
	/// </summary>
	public class ArxCmdsDlg : Form
	{
		public ArxCmdData cmdDblClick;
		public ArxAdsData adsDblClick;

		private Array projectsDefs;
		private ArxCmdDefs curDefs;
		private ComboBox projectCombo;
		private ArxCmdsListCtrl cmdsList;
		private ArxCmdsListCtrl adsList;

		// Command flags other than mode and locking, in the order of Flags() and SetFlags()
		private static readonly string[] flagNames = {"SESSION", "UNDEFINED", "NONEWSTACK", "NOMULTIPLE", "NOINTERNALLOCK", "USEPICKSET",
			"REDRAW", "NOPERSPECTIVE", "NOTILEMODE", "NOPAPERSPACE", "PLOTONLY", "NOOEM", "INTERRUPTIBLE", "NOHISTORY"};
		private static readonly string[] flagLabels = {"Session", "Undefined", "No new stack", "No multiple", "No internal lock", "Use pickset",
			"Redraw", "No perspective", "No tilemode", "No paper space", "Plot only", "No OEM", "Interruptible", "No history"};

		public ArxCmdsDlg(EnvDTE._DTE devenv, ref System.Array projectsDefs)
		{
			this.projectsDefs = projectsDefs;

			Text = "ObjectARX Commands";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(790, 500);

			Label label = new Label();
			label.Text = "Project:";
			label.SetBounds(8, 11, 60, 20);
			Controls.Add(label);
			projectCombo = new ComboBox();
			projectCombo.DropDownStyle = ComboBoxStyle.DropDownList;
			projectCombo.SetBounds(70, 8, 300, 21);
			Controls.Add(projectCombo);

			label = new Label();
			label.Text = "ObjectARX commands:";
			label.SetBounds(8, 40, 300, 16);
			Controls.Add(label);
			string[] flagItems = new string[flagNames.Length];
			for (int i = 0; i < flagNames.Length; i++)
				flagItems[i] = flagLabels[i] + " [" + flagNames[i] + "]";
			cmdsList = NewList(8, 58, 260, new string[] {"Group", "International name", "Localized name", "Mode", "Locking", "Flags", "Name in RC", "UI context"},
				new int[] {80, 95, 95, 75, 95, 110, 65, 60},
				new ArxCmdsListCtrlDef[] {
					ColDef(3, ArxCmdsListCtrlDef.ColumnType.Combobox, new string[] {"Modal", "Transparent"}),
					ColDef(4, ArxCmdsListCtrlDef.ColumnType.Combobox, Enum.GetNames(typeof(ArxCmdData.LockingModeEnum))),
					ColDef(5, ArxCmdsListCtrlDef.ColumnType.Checklistbox, flagItems),
					ColDef(6, ArxCmdsListCtrlDef.ColumnType.Combobox, new string[] {"No", "Yes"})});
			cmdsList.DoubleClick += new EventHandler(CmdsList_DoubleClick);
			AddButton("Add", 58, new EventHandler(AddCmd_Click));
			AddButton("Delete", 88, new EventHandler(DelCmd_Click));

			label = new Label();
			label.Text = "ADS functions:";
			label.SetBounds(8, 326, 300, 16);
			Controls.Add(label);
			ArxCmdsListCtrlDef nameDef = ColDef(0, ArxCmdsListCtrlDef.ColumnType.Editbox, null);
			// ArxAdsData keeps symbol names in lower case
			nameDef.bCaseSensitive = false;
			adsList = NewList(8, 344, 110, new string[] {"Symbol name", "Kind", "acedRegFunc"}, new int[] {200, 100, 100},
				new ArxCmdsListCtrlDef[] {nameDef,
					ColDef(1, ArxCmdsListCtrlDef.ColumnType.Combobox, new string[] {"Symbol", "Command"}),
					ColDef(2, ArxCmdsListCtrlDef.ColumnType.Combobox, new string[] {"false", "true"})});
			adsList.DoubleClick += new EventHandler(AdsList_DoubleClick);
			AddButton("Add", 344, new EventHandler(AddAds_Click));
			AddButton("Delete", 374, new EventHandler(DelAds_Click));

			Button ok = AddButton("OK", 466, new EventHandler(Ok_Click));
			ok.Left = 610;
			Button cancel = AddButton("Cancel", 466, null);
			cancel.DialogResult = DialogResult.Cancel;
			AcceptButton = ok;
			CancelButton = cancel;

			foreach (ArxCmdDefs defs in projectsDefs)
			{
				if (defs != null)
					projectCombo.Items.Add(defs.projectName);
			}
			projectCombo.SelectedIndexChanged += new EventHandler(ProjectCombo_SelectedIndexChanged);
			if (projectCombo.Items.Count > 0)
				projectCombo.SelectedIndex = 0;
		}

		private ArxCmdsListCtrl NewList(int x, int y, int height, string[] titles, int[] widths, ArxCmdsListCtrlDef[] colsDef)
		{
			ArxCmdsListCtrl list = new ArxCmdsListCtrl();
			list.View = View.Details;
			list.FullRowSelect = true;
			list.GridLines = true;
			list.HideSelection = false;
			list.SetBounds(x, y, 680, height);
			for (int i = 0; i < titles.Length; i++)
				list.Columns.Add(titles[i], widths[i], HorizontalAlignment.Left);
			list.colsDef = colsDef;
			Controls.Add(list);
			return list;
		}

		private static ArxCmdsListCtrlDef ColDef(int col, ArxCmdsListCtrlDef.ColumnType type, string[] values)
		{
			ArxCmdsListCtrlDef def = new ArxCmdsListCtrlDef();
			def.colIndex = col;
			def.colType = type;
			def.colValues = values;
			return def;
		}

		private Button AddButton(string text, int y, EventHandler click)
		{
			Button button = new Button();
			button.Text = text;
			button.SetBounds(700, y, 80, 24);
			if (click != null)
				button.Click += click;
			Controls.Add(button);
			return button;
		}

		private static string Cell(ListViewItem item, int col)
		{
			return col < item.SubItems.Count ? item.SubItems[col].Text.Trim() : "";
		}

		private static bool[] Flags(ArxCmdData c)
		{
			return new bool[] {c.bApplicationContext, c.bUndefined, c.bNoNewStack, c.bNoMultiple, c.bNoInternalLock, c.bUsePickSet,
				c.bRedraw, c.bNoPerspective, c.bNoTilemode, c.bNoPaperSpace, c.bPlotOnly, c.bNoOem, c.bInterruptible, c.bNoHistory};
		}

		private static void SetFlags(ArxCmdData c, bool[] f)
		{
			c.bApplicationContext = f[0]; c.bUndefined = f[1]; c.bNoNewStack = f[2]; c.bNoMultiple = f[3]; c.bNoInternalLock = f[4];
			c.bUsePickSet = f[5]; c.bRedraw = f[6]; c.bNoPerspective = f[7]; c.bNoTilemode = f[8]; c.bNoPaperSpace = f[9];
			c.bPlotOnly = f[10]; c.bNoOem = f[11]; c.bInterruptible = f[12]; c.bNoHistory = f[13];
		}

		private static ListViewItem CmdItem(ArxCmdData cmd)
		{
			string flags = "";
			bool[] f = Flags(cmd);
			for (int i = 0; i < f.Length; i++)
			{
				if (f[i])
					flags += (flags.Length > 0 ? " | " : "") + flagNames[i];
			}
			ListViewItem item = new ListViewItem(new string[] {cmd.group.name, cmd.internationalName, cmd.localizedName,
				cmd.bTransparent ? "Transparent" : "Modal", cmd.lockMode.ToString(), flags, cmd.bLocalizedNameInRc ? "Yes" : "No", cmd.uiContext});
			item.Tag = cmd;
			return item;
		}

		private static ListViewItem AdsItem(ArxAdsData ads)
		{
			ListViewItem item = new ListViewItem(new string[] {ads.symbolName, ads.bCommandType ? "Command" : "Symbol", ads.bRegFuncCmd ? "true" : "false"});
			item.Tag = ads;
			return item;
		}

		private void FillLists()
		{
			cmdsList.Items.Clear();
			adsList.Items.Clear();
			if (curDefs == null)
				return;
			ArrayList list = new ArrayList();
			curDefs.GetArxCommandList(ref list, false);
			foreach (ArxCmdData cmd in list)
				cmdsList.Items.Add(CmdItem(cmd));
			list.Clear();
			curDefs.GetAdsSymbolList(ref list, false);
			foreach (ArxAdsData ads in list)
				adsList.Items.Add(AdsItem(ads));
		}

		/// <summary>
		/// Copies the cells of the shown lists into curDefs. A command moved to another group is
		/// Remapped, a new name is Renamed, any other change is Modified; New entries stay New.
		/// </summary>
		private void ApplyLists()
		{
			if (curDefs == null)
				return;
			foreach (ListViewItem item in cmdsList.Items)
			{
				ArxCmdData cmd = (ArxCmdData)item.Tag;
				ArxCmdData.CommandState state = ArxCmdData.CommandState.Normal;
				string grpName = Cell(item, 0);
				if (grpName != cmd.group.name)
				{
					ArxCmdGroup grp = curDefs.FindGroup(grpName);
					if (grp == null)
					{
						grp = new ArxCmdGroup(curDefs);
						grp.name = grpName;
						curDefs.arxCommandGroups.Add(grp);
					}
					cmd.group.commands.Remove(cmd);
					grp.commands.Add(cmd);
					cmd.group = grp;
					state |= ArxCmdData.CommandState.Remapped;
				}
				if (Cell(item, 1) != cmd.internationalName)
				{
					// A new command's localized name follows its international name until it is set
					if ((cmd.cmdState & ArxCmdData.CommandState.New) != 0 && Cell(item, 2) == cmd.internationalName)
						item.SubItems[2].Text = Cell(item, 1);
					cmd.internationalName = Cell(item, 1);
					state |= ArxCmdData.CommandState.Renamed;
				}
				string macro = cmd.ImplCommandMacro("");
				cmd.localizedName = Cell(item, 2);
				cmd.bTransparent = (Cell(item, 3) == "Transparent");
				cmd.lockMode = (ArxCmdData.LockingModeEnum)Enum.Parse(typeof(ArxCmdData.LockingModeEnum), Cell(item, 4));
				ArrayList flags = new ArrayList();
				foreach (string flag in Cell(item, 5).Split('|'))
					flags.Add(flag.Trim());
				bool[] f = new bool[flagNames.Length];
				for (int i = 0; i < f.Length; i++)
					f[i] = flags.Contains(flagNames[i]);
				SetFlags(cmd, f);
				cmd.bLocalizedNameInRc = (Cell(item, 6) == "Yes");
				cmd.uiContext = Cell(item, 7);
				// A renamed or remapped macro is rewritten whole, so Modified is only needed alone
				if (state == ArxCmdData.CommandState.Normal && cmd.ImplCommandMacro("") != macro)
					state = ArxCmdData.CommandState.Modified;
				if ((cmd.cmdState & ArxCmdData.CommandState.New) == 0)
					cmd.cmdState |= state;
			}
			foreach (ListViewItem item in adsList.Items)
			{
				ArxAdsData ads = (ArxAdsData)item.Tag;
				ArxAdsData.CommandState state = ArxAdsData.CommandState.Normal;
				string name = Cell(item, 0).ToLower();
				if (name != ads.symbolName)
				{
					ads.symbolName = name;
					state = ArxAdsData.CommandState.Renamed;
				}
				bool commandType = (Cell(item, 1) == "Command");
				bool regFunc = (Cell(item, 2) == "true");
				if (commandType != ads.bCommandType || regFunc != ads.bRegFuncCmd)
				{
					ads.bCommandType = commandType;
					ads.bRegFuncCmd = regFunc;
					if (state == ArxAdsData.CommandState.Normal)
						state = ArxAdsData.CommandState.Modified;
				}
				if ((ads.cmdState & ArxAdsData.CommandState.New) == 0)
					ads.cmdState |= state;
			}
		}

		private void ProjectCombo_SelectedIndexChanged(object sender, EventArgs e)
		{
			ApplyLists();
			curDefs = null;
			foreach (ArxCmdDefs defs in projectsDefs)
			{
				if (defs != null && defs.projectName == (string)projectCombo.SelectedItem)
					curDefs = defs;
			}
			FillLists();
		}

		private void AddCmd_Click(object sender, EventArgs e)
		{
			if (curDefs == null)
				return;
			ArxCmdGroup grp = null;
			if (cmdsList.SelectedItems.Count > 0)
				grp = ((ArxCmdData)cmdsList.SelectedItems[0].Tag).group;
			else if (curDefs.arxCommandGroups.Count > 0)
				grp = (ArxCmdGroup)curDefs.arxCommandGroups[0];
			else
			{
				grp = new ArxCmdGroup(curDefs);
				grp.name = "MyGroup";
				curDefs.arxCommandGroups.Add(grp);
			}
			string name = "MyCommand";
			for (int i = 1; grp.FindCommand(name) != null; i++)
				name = "MyCommand" + i;
			ArxCmdData cmd = grp.AddCommand(name, name);
			cmd.cmdState = ArxCmdData.CommandState.New;
			ListViewItem item = cmdsList.Items.Add(CmdItem(cmd));
			cmdsList.SelectedItems.Clear();
			item.Selected = true;
			cmdsList.Focus();
			cmdsList.EditSubLabel(item.Index, 1);
		}

		private void DelCmd_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in cmdsList.SelectedItems)
			{
				ArxCmdData cmd = (ArxCmdData)item.Tag;
				// A command not yet in the file is dropped; one in the file loses its macro on OK
				if ((cmd.cmdState & ArxCmdData.CommandState.New) != 0)
					cmd.group.DelCommand(cmd.internationalName);
				else
					cmd.cmdState = ArxCmdData.CommandState.Deleted;
				cmdsList.Items.Remove(item);
			}
		}

		private void AddAds_Click(object sender, EventArgs e)
		{
			if (curDefs == null)
				return;
			string name = "myfunction";
			for (int i = 1; curDefs.FindAdsSymbol(name) != null; i++)
				name = "myfunction" + i;
			ArxAdsData ads = new ArxAdsData(curDefs);
			ads.symbolName = ads.orgSymbolName = name;
			ads.cmdState = ArxAdsData.CommandState.New;
			curDefs.adsSymbols.Add(ads);
			ListViewItem item = adsList.Items.Add(AdsItem(ads));
			adsList.SelectedItems.Clear();
			item.Selected = true;
			adsList.Focus();
			adsList.EditSubLabel(item.Index, 0);
		}

		private void DelAds_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in adsList.SelectedItems)
			{
				ArxAdsData ads = (ArxAdsData)item.Tag;
				if ((ads.cmdState & ArxAdsData.CommandState.New) != 0)
					curDefs.adsSymbols.Remove(ads);
				else
					ads.cmdState = ArxAdsData.CommandState.Deleted;
				adsList.Items.Remove(item);
			}
		}

		private void CmdsList_DoubleClick(object sender, EventArgs e)
		{
			if (cmdsList.SelectedItems.Count != 1)
				return;
			ApplyLists();
			cmdDblClick = (ArxCmdData)cmdsList.SelectedItems[0].Tag;
			DialogResult = DialogResult.OK;
		}

		private void AdsList_DoubleClick(object sender, EventArgs e)
		{
			if (adsList.SelectedItems.Count != 1)
				return;
			ApplyLists();
			adsDblClick = (ArxAdsData)adsList.SelectedItems[0].Tag;
			DialogResult = DialogResult.OK;
		}

		private void Ok_Click(object sender, EventArgs e)
		{
			ApplyLists();
			DialogResult = DialogResult.OK;
		}
	}
}
