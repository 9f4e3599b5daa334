using System;
using System.Collections;
using EnvDTE;
using Microsoft.VisualStudio.VCCodeModel;

namespace ArxAddInWiz
{
	/// <summary>
	/// DESCRIPTION:	This class implements methods for managing Arx C+ rollup-commands
	/// </summary>
	public class ArxCmdGroup
	{
		/// <summary>
		/// Owning definition set; it is set only by the public constructor.
		/// </summary>
		public ArxCmdDefs cmdDefs = null;

		// group name
		public string name;

		// list of commands defined in a ACED_ARXCOMMAND_ENTRY_AUTO macro
		public ArrayList commands;

		/// <summary>
		/// Create a new instance of this class. We should only have one instance per
		/// project and it should be a public member of the AddIn class
		/// </summary>
		protected ArxCmdGroup()
		{
		}

		/// <summary>
		/// Commands are created only through this constructor; the protected one leaves the list
		/// null.
		/// </summary>
		public ArxCmdGroup(ArxCmdDefs defs)
		{
			cmdDefs = defs;
			commands = new ArrayList();
		}

		/// <summary>
		/// AddCommand() creates a new command in a group
		/// </summary>
		public ArxCmdData AddCommand(string intName, string locName)
		{
			// Adding a name already in the group returns the existing command with its settings
			// unchanged.
			ArxCmdData newCmd = FindCommand(intName);

			if(newCmd != null) return newCmd;

			newCmd = new ArxCmdData(this);
			newCmd.group = newCmd.orgGroup = this;
			newCmd.internationalName = newCmd.orgInternationalName = intName;
			newCmd.localizedName = locName;
			newCmd.bLocalizedNameInRc = false;
			newCmd.bApplicationContext = false;
			// New commands default to transparent and Shared_Write, giving "ACRX_CMD_TRANSPARENT"
			// as their flag text.
			newCmd.bTransparent = true;
			newCmd.lockMode = ArxCmdData.LockingModeEnum.Shared_Write;
			newCmd.bUndefined = false;
			newCmd.bNoNewStack = false;
			newCmd.bNoMultiple = false;
			newCmd.bNoInternalLock = false;
			newCmd.bUsePickSet = false;
			newCmd.bRedraw = false;
			newCmd.bNoPerspective = false;
			newCmd.bNoTilemode = false;
			newCmd.bNoPaperSpace = false;
			newCmd.bPlotOnly = false;
			newCmd.bNoOem = false;
			newCmd.bInterruptible = false;
			newCmd.bNoHistory = false;
			// "NULL" is written as the macro's literal last argument.
			newCmd.uiContext = "NULL";
			newCmd.cmdState = ArxCmdData.CommandState.Normal;

			commands.Add(newCmd);

			return newCmd;
		}

		/// <summary>
		/// AddCommand() creates a new command in a group
		/// based upon the content of the command definition
		/// </summary>
		public ArxCmdData AddCommand(Array cmdDef)
		{
			// The fields follow ParseDefinition's split: 0 macro, 3 international name, 4
			// localized name, 5 flags, 6 UI context.
			ArxCmdData newCmd = FindCommand((string)cmdDef.GetValue(3));

			if(newCmd != null) return newCmd;

			newCmd = new ArxCmdData(this);
			newCmd.internationalName = newCmd.orgInternationalName = (string)cmdDef.GetValue(3);
			newCmd.localizedName = (string)cmdDef.GetValue(4);
			// The BYID form of the macro marks a localized name held in the resource file.
			newCmd.bLocalizedNameInRc = ((string)cmdDef.GetValue(0) == "ACED_ARXCOMMAND_ENTRYBYID_AUTO");
			newCmd.bApplicationContext = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_SESSION")) != -1);
			newCmd.bTransparent = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_TRANSPARENT")) != -1);

			// Lock flags add up: READ gives 1 (Shared_Read), EXCLUSIVE gives 2 (Exclusive_Write),
			// and both give 3 (Exclusive_Read).
			newCmd.lockMode = ArxCmdData.LockingModeEnum.Shared_Write;
			// IndexOf is a substring test, so a flag whose name contains another flag's name would
			// set both.
			if((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_DOCREADLOCK")) != -1)
				newCmd.lockMode += 1;
			if((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_DOCEXCLUSIVELOCK")) != -1)
				newCmd.lockMode += 2;

			newCmd.bUndefined = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_UNDEFINED")) != -1);
			newCmd.bNoNewStack = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_NONEWSTACK")) != -1);
			newCmd.bNoMultiple = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_NOMULTIPLE")) != -1);
			newCmd.bNoInternalLock = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_NOINTERNALLOCK")) != -1);
			newCmd.bUsePickSet = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_USEPICKSET")) != -1);
			newCmd.bRedraw = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_REDRAW")) != -1);
			newCmd.bNoPerspective = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_NOPERSPECTIVE")) != -1);
			newCmd.bNoTilemode = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_NOTILEMODE")) != -1);
			newCmd.bNoPaperSpace = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_NOPAPERSPACE")) != -1);
			newCmd.bPlotOnly = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_PLOTONLY")) != -1);
			newCmd.bNoOem = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_NOOEM")) != -1);
			newCmd.bInterruptible = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_INTERRUPTIBLE")) != -1);
			newCmd.bNoHistory = ((((string)cmdDef.GetValue(5)).IndexOf("ACRX_CMD_NOHISTORY")) != -1);
			newCmd.uiContext = (string)cmdDef.GetValue(6);
			newCmd.cmdState = ArxCmdData.CommandState.Normal;

			commands.Add(newCmd);

			return newCmd;
		}

		/// <summary>
		/// DelCommand() deletes a command from a group
		/// </summary>
		public void DelCommand(string intName)
		{
			// Removes from the list outright, unlike the Deleted state, so no macro is deleted
			// from the file for it.
			commands.Remove(FindCommand(intName));
		}

		/// <summary>
		/// Determine if there are some modified commands in this group
		/// </summary>
		/// <returns>return true if some commands have been modified</returns>
		public bool IsDirty()
		{
			IEnumerator iter = commands.GetEnumerator();

			while(iter.MoveNext())
			{
				ArxCmdData cmd = (ArxCmdData)iter.Current;
				if(cmd.IsDirty()) return true;
			}

			return false;
		}

		/// <summary>
		/// FindCommand() looks for an existing command name within the command list
		/// </summary>
		public ArxCmdData FindCommand(string cmdName)
		{
			IEnumerator iter = commands.GetEnumerator();

			while(iter.MoveNext())
			{
				ArxCmdData cmd = (ArxCmdData)iter.Current;
				if(cmd.internationalName == cmdName) return cmd;
			}

			return null;
		}

		/// <summary>
		/// getActiveCommandCount() retrieves the number of commands that are not marked deleted
		/// </summary>
		public int GetActiveCommandCount()
		{
			int nb = 0;
			IEnumerator iter = commands.GetEnumerator();

			while(iter.MoveNext())
			{
				ArxCmdData cmd = (ArxCmdData)iter.Current;
				// Only an exact Deleted state is left out of the count; combined flags still count
				// as active.
				if(cmd.cmdState != ArxCmdData.CommandState.Deleted) nb += 1;
			}

			return nb;
		}

		/// <summary>
		/// getCommandList() retrieves the command ArrayList
		/// </summary>
		public int GetCommandList(ref ArrayList list, bool bIncludeDeletedCmd)
		{
			IEnumerator iter = commands.GetEnumerator();
			while(iter.MoveNext())
			{
				ArxCmdData cmd = (ArxCmdData)iter.Current;
				if(cmd.cmdState != ArxCmdData.CommandState.Deleted || bIncludeDeletedCmd) list.Add(cmd);
			}

			return list.Count;
		}
	}
}
