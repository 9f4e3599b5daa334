/*
 * Holds one ObjectARX command's registration settings and turns them into an
 * ACED_ARXCOMMAND_ENTRY_AUTO or ACED_ARXCOMMAND_ENTRYBYID_AUTO macro line and a static handler
 * function in the application class. Each instance keeps its original group and international name
 * beside the current ones, so ArxCmdDefs.ImplementDefinitions can find and rewrite the existing
 * macro and handler after a rename or remap. cmdState is a set of bit flags, and any value other
 * than Normal marks the command as dirty.
 */
using System.Resources;
using EnvDTE;
using Microsoft.VisualStudio.VCCodeModel;

namespace ArxAddInWiz
{
	/// <summary>
	/// DESCRIPTION:	This class implements methods for managing individual Arx C+ commands
	/// </summary>
	public class ArxCmdData
	{
		// constant values for command states
		public enum CommandState {Normal=0, New=(1<<0), Modified=(1<<1), Deleted=(1<<2), Renamed=(1<<3), Remapped=(1<<4)};

		// locking mode enum
		public enum LockingModeEnum {Shared_Write = 0, Shared_Read = 1, Exclusive_Write = 2, Exclusive_Read = (Shared_Read | Exclusive_Write)};

		/// <summary>
		/// orgGroup and orgInternationalName keep the values as loaded, and are used to locate the
		/// existing macro and handler; group and internationalName hold the current values that get
		/// written.
		/// </summary>
		public ArxCmdGroup orgGroup;
		public ArxCmdGroup group;
		public string orgInternationalName;
		public string internationalName;
		public string localizedName;
		public bool bLocalizedNameInRc;
		public bool bApplicationContext;
		public bool bTransparent;
		/// <summary>
		/// Exclusive_Read is 3, which is Shared_Read | Exclusive_Write, so while parsing, the
		/// read-lock flag adds 1 and the exclusive-lock flag adds 2.
		/// </summary>
		public LockingModeEnum lockMode;
		public bool bUndefined;
		public bool bNoNewStack;
		public bool bNoMultiple;
		public bool bNoInternalLock;
		public bool bUsePickSet;
		public bool bRedraw;
		public bool bNoPerspective;
		public bool bNoTilemode;
		public bool bNoPaperSpace;
		public bool bPlotOnly;
		public bool bNoOem;
		public bool bInterruptible;
		public bool bNoHistory;
		/// <summary>
		/// Written verbatim as the last macro argument, for example "NULL".
		/// </summary>
		public string uiContext;
		public CommandState cmdState;

		protected ArxCmdData()
		{
		}

		public ArxCmdData(ArxCmdGroup grp)
		{
			group = orgGroup = grp;
			cmdState = CommandState.Normal;
		}

		public ArxCmdData(ref ArxCmdData cmd)
		{
			// The copy uses the source's current group and name as both its current and original
			// values, and it gets the New state, so it is emitted as a fresh macro instead of
			// rewriting an existing one.
			group = orgGroup = cmd.group;
			internationalName = orgInternationalName = cmd.internationalName;
			localizedName = cmd.localizedName;
			bLocalizedNameInRc = cmd.bLocalizedNameInRc;
			bApplicationContext = cmd.bApplicationContext;
			bTransparent = cmd.bTransparent;
			lockMode = cmd.lockMode;
			bUndefined = cmd.bUndefined;
			bNoNewStack = cmd.bNoNewStack;
			bNoMultiple = cmd.bNoMultiple;
			bNoInternalLock = cmd.bNoInternalLock;
			bUsePickSet = cmd.bUsePickSet;
			bRedraw = cmd.bRedraw;
			bNoPerspective = cmd.bNoPerspective;
			bNoTilemode = cmd.bNoTilemode;
			bNoPaperSpace = cmd.bNoPaperSpace;
			bPlotOnly = cmd.bPlotOnly;
			bNoOem = cmd.bNoOem;
			bInterruptible = cmd.bInterruptible;
			bNoHistory = cmd.bNoHistory;
			uiContext = cmd.uiContext;
			cmdState = CommandState.New;
		}

		/// <summary>
		/// IsDirty() is used to detect any changes in the command
		/// </summary>
		public bool IsDirty()
		{
			// Because the states are flags, a command that is New | Deleted still counts as dirty.
			return cmdState != CommandState.Normal;
		}

		/// <summary>
		/// implCommandMacro() builds an ACED_ARXCOMMAND_ENTRY_AUTO() entry
		/// according to this class data
		/// </summary>
		public string ImplCommandMacro(string className)
		{
			// Each flag appends " | NAME", and the leading three characters are cut afterwards.
			// For example, session, modal and Shared_Read give "ACRX_CMD_SESSION | ACRX_CMD_MODAL
			// | ACRX_CMD_DOCREADLOCK". Transparent or modal is always added, so txt is never empty
			// when it is cut.
			string txt = "";

			// applicationContext
			if(bApplicationContext) txt += " | ACRX_CMD_SESSION";

			// context
			if(bTransparent) txt += " | ACRX_CMD_TRANSPARENT";
			else txt += " | ACRX_CMD_MODAL";

			// locking mode
			switch(lockMode)
			{
				case LockingModeEnum.Shared_Read:
					txt += " | ACRX_CMD_DOCREADLOCK";
					break;
				case LockingModeEnum.Exclusive_Write:
					txt += " | ACRX_CMD_DOCEXCLUSIVELOCK";
					break;
				// Value 3 writes both lock flags, matching how AddCommand adds 1 and 2 when
				// parsing.
				case LockingModeEnum.Exclusive_Read:
					txt += " | ACRX_CMD_DOCREADLOCK";
					txt += " | ACRX_CMD_DOCEXCLUSIVELOCK";
					break;
				// Shared_Write (0) adds no lock flag.
				case LockingModeEnum.Shared_Write:
					break;
			}
			
			// command flags
			if(bUndefined) txt += " | ACRX_CMD_UNDEFINED";
			if(bNoNewStack) txt += " | ACRX_CMD_NONEWSTACK";
			if(bNoMultiple) txt += " | ACRX_CMD_NOMULTIPLE";
			if(bNoInternalLock) txt += " | ACRX_CMD_NOINTERNALLOCK";
			if(bUsePickSet) txt += " | ACRX_CMD_USEPICKSET";
			if(bRedraw) txt += " | ACRX_CMD_REDRAW";
			if(bNoPerspective) txt += " | ACRX_CMD_NOPERSPECTIVE";
			if(bNoTilemode) txt += " | ACRX_CMD_NOTILEMODE";
			if(bNoPaperSpace) txt += " | ACRX_CMD_NOPAPERSPACE";
			if(bPlotOnly) txt += " | ACRX_CMD_PLOTONLY";
			if(bNoOem) txt += " | ACRX_CMD_NOOEM";
			if(bInterruptible) txt += " | ACRX_CMD_INTERRUPTIBLE";
			if(bNoHistory) txt += " | ACRX_CMD_NOHISTORY";

			// trim first ' | '
			txt = txt.Substring(3);

			// return completed macro
			return (bLocalizedNameInRc ? "ACED_ARXCOMMAND_ENTRYBYID_AUTO(" : "ACED_ARXCOMMAND_ENTRY_AUTO(") 
													+ className + ", " 
													+ group.name + ", " 
													+ internationalName + ", " 
													+ localizedName + ", " 
													+ txt + ", " 
													+ uiContext + ")";
		}

		/// <summary>
		/// implCommandHandler() implements an arx command handler
		/// in the project class code
		/// </summary>
		public void ImplCommandHandler(VCCodeClass vcClass)
		{
			// Functions.Item throws when no function has that name, and the catch then creates the
			// handler; an existing handler is left unchanged.
			try
			{
				vcClass.Functions.Item(group.name + internationalName);
			}
			catch
			{
				// The handler name is the group name joined to the international name, so group
				// MyGroup with command Foo gives MyGroupFoo; the rename code in ArxCmdDefs builds
				// the name the same way.
				VCCodeFunction func = (VCCodeFunction)vcClass.AddFunction(group.name + internationalName, vsCMFunction.vsCMFunctionFunction,
																						 "static void", -1, vsCMAccess.vsCMAccessPublic, null);

				func.Comment = "- " + group.name + "." + internationalName + " command (do not rename)";

				func.BodyText = "// Add your code for command " + group.name + "." + 
								internationalName + " here\r\n";
			}
		}

		public void AddCommandNameInResource()
		{
		}
	}
}
