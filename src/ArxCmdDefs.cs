using System;
using System.Collections;
using EnvDTE;
using Microsoft.VisualStudio.VCCodeModel;
using System.Windows.Forms;

namespace ArxAddInWiz
{
	/// <summary>
	/// DESCRIPTION:	This class implements methods to parse and to manage all Arx C+ command defines
	///					ACED_ARXCOMMAND_ENTRY_AUTO() maintained in the StdAfx.h file.
	/// </summary>
	public class ArxCmdDefs
	{
        // project name
        public string projectName;

		// project/application class name
		public static string appClassName;

		// Arx project
		public Project project = null;

		// Array list of all user group name being rollup in ArxCmdGroup classes
		public ArrayList arxCommandGroups = new ArrayList();

		// Array list of all ads commands and symbols
		public ArrayList adsSymbols = new ArrayList();

		/// <summary>
		/// Create a new instance of this class. We should only have one instance per
		/// project and it should be a public member of the AddIn class
		/// </summary>
		public ArxCmdDefs()
		{}

		/// <summary>
		/// Determine if some commands has been modified
		/// </summary>
		/// <returns>return true if some commands have been modified</returns>
		public bool IsDirty()
		{
			// Dirty as soon as any group holds a command whose state is not Normal; the ADS
			// symbols are checked only when no group is dirty.
			IEnumerator iter = arxCommandGroups.GetEnumerator();
			ArxCmdGroup grp;

			while(iter.MoveNext())
			{
				grp = (ArxCmdGroup)iter.Current;
				if(grp.IsDirty()) return true;
			}

			IEnumerator adsIter = adsSymbols.GetEnumerator();
			ArxAdsData ads;

			while(adsIter.MoveNext())
			{
				ads = (ArxAdsData)adsIter.Current;
				if(ads.IsDirty()) return true;
			}

			return false;
		}

		/// <summary>
		/// FindGroup() looks for an existing group name wihin the ArxCmdGroup list
		/// </summary>
		public ArxCmdGroup FindGroup(string grpName)
		{
			IEnumerator iter = arxCommandGroups.GetEnumerator();
			ArxCmdGroup grp;

			while(iter.MoveNext())
			{
				grp = (ArxCmdGroup)iter.Current;
				// Group names are compared with ordinal, case-sensitive equality, so "Grp" and
				// "grp" form two separate groups.
				if(grp.name == grpName) return grp;
			}

			return null;
		}

		/// <summary>
		/// FindAdsSymbol() looks for an existing ADS symbol name
		/// </summary>
		public ArxAdsData FindAdsSymbol(string symbolName)
		{
			IEnumerator iter = adsSymbols.GetEnumerator();
			ArxAdsData ads;

			while(iter.MoveNext())
			{
				ads = (ArxAdsData)iter.Current;
				// Symbol names are stored lower-cased by ArxAdsData.ParseDefinition, so a
				// mixed-case argument never matches a parsed symbol.
				if(ads.symbolName == symbolName) return ads;
			}

			return null;
		}

		/// <summary>
		/// getArxCommandList() retrieves all Arx commands presents in this project
		/// </summary>
		public int GetArxCommandList(ref ArrayList list, bool bIncludeDeletedCmd)
		{
			// Appends to the caller's list without clearing it first, so the count returned
			// includes whatever the list already held.
			IEnumerator iter = arxCommandGroups.GetEnumerator();
			ArxCmdGroup grp;

			while(iter.MoveNext())
			{
				grp = (ArxCmdGroup)iter.Current;
				grp.GetCommandList(ref list, bIncludeDeletedCmd);
			}

			return list.Count;
		}

		/// <summary>
		/// getAdsSymbolList() retrieves all Ads symbols presents in this project
		/// </summary>
		public int GetAdsSymbolList(ref ArrayList list, bool bIncludeDeletedSymb)
		{
			IEnumerator iter = adsSymbols.GetEnumerator();
			ArxAdsData ads;

			while(iter.MoveNext())
			{
				ads = (ArxAdsData)iter.Current;
				// Only an exact Deleted state is filtered out; a symbol marked Deleted together
				// with another flag is still listed.
				if(ads.cmdState != ArxAdsData.CommandState.Deleted || bIncludeDeletedSymb) list.Add(ads);
			}

			return list.Count;
		}

		/// <summary>
		/// CollectDefinitions() collects a pre-defined key within the given text stream
		///	Used to retrieves all ADS symbols an commands
		///	ex: CollectDefinitions("ACED_ARXCOMMAND_ENTRY_AUTO",...)
		/// </summary>
		protected string CollectDefinitions(string key, VCFileCodeModel fileCode)
		{
			string text = "";

			TextRanges tre = null;
			// ep2 is overwritten by each FindPattern call with the end of the match, so its start
			// value only matters before the first search.
			EditPoint ep = (EditPoint)fileCode.StartPoint.CreateEditPoint();
			EditPoint ep2 = (EditPoint)fileCode.EndPoint.CreateEditPoint();

			// look for all entries of the given key defined in the StdAfx.h file
			while(ep.FindPattern(@"^\s*" + key + @"\s*\([a-zA-Z0-9_ \f\n\r\t\v,|]*\)\s*$", 
									(int)vsFindOptions.vsFindOptionsRegularExpression, ref ep2, ref tre))
			{
				// Each match is kept on its own line, because LoadDefinitions later splits the
				// collected text at '\n' to get one macro per entry.
				text += ep.GetText(ep2) + "\n";
				// Resuming at the end of the match keeps the search from finding the same entry
				// again in an endless loop.
				ep.MoveToAbsoluteOffset(ep2.AbsoluteCharOffset);
			}

			return text;
		}

		/// <summary>
		/// ParseDefinition() parses one Arx Command define to retrieve all informations
		/// </summary>
		protected object ParseDefinition(string text)
		{
			ArrayList tmpList = new ArrayList();
			char[] sep = {')', '(', ','};
			text = text.Trim();

			while(text.Length > 0)
			{
				// A single split on '(', ')' and ',' gives, for example,
				// "ACED_ARXCOMMAND_ENTRY_AUTO(App, Grp, Cmd, Loc, ACRX_CMD_MODAL, NULL)" ->
				// [macro, App, Grp, Cmd, Loc, flags, NULL].
				int idx = text.IndexOfAny(sep);

				// With no separator left (a macro split across lines), the remaining text is taken
				// as the last field and the loop ends.
				if(idx == -1) { tmpList.Add(text); break; }
				else tmpList.Add(text.Substring(0, idx).Trim());

				// The closing ')' leaves an empty tail, which ends the loop; a trailing comma also
				// adds no empty field.
				text = text.Substring(idx+1).Trim();
			}

			Array list = Array.CreateInstance(typeof(string), tmpList.Count);
			tmpList.CopyTo(list);

			switch((string)list.GetValue(0))
			{
				case "ACED_ARXCOMMAND_ENTRY_AUTO":
				case "ACED_ARXCOMMAND_ENTRYBYID_AUTO":
				{
					// Index 2 is the group name, because index 1 holds the application class name.
					ArxCmdGroup grp = FindGroup((string)list.GetValue(2));

					if(grp == null)
					{
						// this is a new ARX command, we must create a group for him
						grp = new ArxCmdGroup(this);
						grp.name = (string)list.GetValue(2);
						arxCommandGroups.Add(grp);
					}

		
					// A command already in the group is returned unchanged, so duplicate macros in
					// the header produce only one entry.
					ArxCmdData cmd = grp.AddCommand(list);

					return cmd;
				}
				case "ACED_ADSSYMBOL_ENTRY_AUTO":
				case "ACED_ADSCOMMAND_ENTRY_AUTO":
				{
					ArxAdsData ads = new ArxAdsData(this);
					ads.ParseDefinition(list);
					adsSymbols.Add(ads);
					return ads;
				}
			}

			return null;
		}

		/// <summary>
		/// loadDefinitions() loads all Arx Commands or Ads symbols defined in the StdAfx.h file
		/// </summary>
		public bool LoadDefinitions(ProjectItem file)
		{
			// retrieves all ACED_ARXCOMMAND_ENTRY_AUTO() definitions defined within the StdAfx.h file
			VCFileCodeModel classCode = (VCFileCodeModel)file.FileCodeModel; 
			// ep2 starts at the end of the file and receives the end of the match, so GetText(ep2)
			// below returns only the matched macro.
			EditPoint ep = (EditPoint)classCode.StartPoint.CreateEditPoint();
			EditPoint ep2 = (EditPoint)classCode.EndPoint.CreateEditPoint();

			TextRanges tre = null;

			// Without an IMPLEMENT_ARX_ENTRYPOINT line there is no application class name to build
			// macros and handlers from, so loading stops.
			if(ep.FindPattern(@"^\s*IMPLEMENT_ARX_ENTRYPOINT\s*\(\s*[a-zA-Z_]*[a-zA-Z0-9_]*\s*\)\s*$", 
											(int)vsFindOptions.vsFindOptionsRegularExpression, ref ep2, ref tre) == false)
			{
				// not a valid .NET AddIn Arx project
				System.Windows.Forms.MessageBox.Show("Project not generated with .NET ObjectARX Application Wizards!", ""); 
				return false;
			}

			appClassName = ep.GetText(ep2);

			// retrieve your project/application class name
			appClassName = appClassName.Substring(appClassName.IndexOf('(')+1);
			// "IMPLEMENT_ARX_ENTRYPOINT( CMyApp )" -> "CMyApp" once the text between the
			// parentheses is taken and trimmed.
			appClassName = appClassName.Substring(0, appClassName.IndexOf(')'));
			appClassName = appClassName.Trim();

			// retrieve all definition
			string txtCmdDef = CollectDefinitions("ACED_ARXCOMMAND_ENTRY_AUTO", classCode);
			// Each macro kind is collected in its own pass, so entries are parsed grouped by kind
			// rather than in file order.
			string txtCmdByIdDef = CollectDefinitions("ACED_ARXCOMMAND_ENTRYBYID_AUTO", classCode);
			string txtAdsDef = CollectDefinitions("ACED_ADSSYMBOL_ENTRY_AUTO", classCode);
			string txtAdsCmdDef = CollectDefinitions("ACED_ADSCOMMAND_ENTRY_AUTO", classCode);

			// parse all definitions
			string txt = txtCmdDef + txtCmdByIdDef + txtAdsDef + txtAdsCmdDef;
			// Trimming ensures the loop below starts on text.
			txt = txt.Trim();

			while(txt.Length > 0)
			{
				int idx = txt.IndexOf('\n');

				// avoid comment lines
				if(txt.StartsWith("//"))
				{
					// A comment on the last line has no newline after it, so parsing ends there.
					if(idx == -1) break;
					txt = txt.Substring(idx+1).Trim();
				}
			
				// avoid comment section
				else if(txt.StartsWith("/*"))
				{
					idx = txt.IndexOf("*/");
					txt = txt.Substring(idx+1).Trim();
				}

				else
				{
					string sText = txt;

					if(idx != -1)
					{
						// The trailing '\n' is kept; the trim in ParseDefinition removes it.
						sText = txt.Substring(0, idx+1);
						txt = txt.Substring(idx+1).Trim();
					}
					else txt = "";

					ParseDefinition(sText);
				}
			}

			return true;
		}

		/// <summary>
		/// implementDefinitions() modifies the StdAfx.h file according to all Arx commands and ADS symbols
		/// </summary>
		public void ImplementDefinitions(ProjectItem file)
		{
			string warningMsg = "";

			VCFileCodeModel classCode = (VCFileCodeModel)file.FileCodeModel; 
			EditPoint ep = (EditPoint)classCode.StartPoint.CreateEditPoint();
			EditPoint ep2 = (EditPoint)classCode.EndPoint.CreateEditPoint();

			TextRanges tre = null;

			// retrieve StdAfx.h class object
			VCCodeClass curClass = (VCCodeClass)classCode.Classes.Item(appClassName);
			ArrayList cmdList = new ArrayList();

			// In order to make StdAfx.h modifications a little bit easier, we just proceed
			// to perform all modifications for new, deleted and modified items in the ArxCommandGroups

			// step 1: retrieve the active command list
			GetArxCommandList(ref cmdList, true);

			// Deleted commands are included, because their macros still have to be removed from
			// the file.
			for(int i=0; i<cmdList.Count; i += 1)
			{
				ArxCmdData cmd = (ArxCmdData)cmdList[i];

				// new N, modified N and state N MAY BE
				if((cmd.cmdState&ArxCmdData.CommandState.New) == ArxCmdData.CommandState.New)
				{
					// new N and state = Modified
					if((cmd.cmdState&ArxCmdData.CommandState.Deleted) == 0)
					{
						ep.EndOfDocument();
						// New macros are always appended at the end of the file, whatever order
						// the groups are in.
						ep.Insert(cmd.ImplCommandMacro(appClassName) + "\r\n");
						cmd.ImplCommandHandler(curClass);
					}
				}
				else
				{
					// we must find the previous definition in order to modify it
					// in fact we must find ACED_ARXCOMMAND_(ENTRY|ENTRYBYID)_AUTO(cmd.orgGroup.name, cmd.orgInternationalName)
					ep.StartOfDocument();
					// The search uses the original group and name, because the header still holds
					// the text from before any rename; the names go into the regex unescaped.
					bool bRes = ep.FindPattern(@"^\s*ACED_ARXCOMMAND_(ENTRY|ENTRYBYID)_AUTO\s*\((" + appClassName + 
												@")\s*,[ \t\n\r\f\v]*(" + cmd.orgGroup.name + 
												@")\s*,[ \t\n\r\f\v]*(" + cmd.orgInternationalName + @")\s*,\s*[a-zA-Z_]*[a-zA-Z0-9_ \f\n\r\t\v,|]*\)\s*$", 
												(int)vsFindOptions.vsFindOptionsRegularExpression, ref ep2, ref tre);

					// command definition has been found	
					if(bRes)
					{
						// state = Deleted
						if((cmd.cmdState&ArxCmdData.CommandState.Deleted) == ArxCmdData.CommandState.Deleted)
						{
							// Only the macro is removed; the handler function stays in the class,
							// which is why the warning follows.
							ep.Delete(ep2);
							warningMsg += "\nFunction " + appClassName + "::" + cmd.orgGroup.name + 
											cmd.orgInternationalName + " has been left in your project!\nPlease remove it if accurate.";
						}
						else
						{
							// state = Renamed or Remapped
							if((cmd.cmdState&ArxCmdData.CommandState.Renamed) == ArxCmdData.CommandState.Renamed || 
									(cmd.cmdState&ArxCmdData.CommandState.Remapped) == ArxCmdData.CommandState.Remapped)
							{
								// as we can't use variable in C# when we want to rename an ObjectARX function, we'll proceid as follows:
								// ex: rename arx command cmd.name to cmd.internationalName
								// 1/ We renamed the StdAfx.h entry to the new ACED_xxx() entry
								ep.ReplaceText(ep2, cmd.ImplCommandMacro(appClassName), 1);

								// 2/ we renamed the AppCommand() function to the new spec
								try
								{
									VCCodeFunction func = (VCCodeFunction)curClass.Functions.Item(cmd.orgGroup.name + cmd.orgInternationalName);
									func.Comment = "----- " + cmd.group.name + "." + cmd.internationalName + " command";
									// Renaming the existing function keeps the body the user
									// wrote, where ImplCommandHandler would add a new, empty one.
									func.Name = cmd.group.name + cmd.internationalName;
								}
								catch
								{
									warningMsg += "\nFunction " + appClassName + "::" + cmd.orgGroup.name + 
													cmd.orgInternationalName + " wasn't found!\nA new function named " + 
													cmd.group.name + cmd.internationalName + " has been implemented to replace it.";
									// Functions.Item throws when the old function is missing, so a
									// fresh handler under the new name takes its place.
									cmd.ImplCommandHandler(curClass);
								}
							}

							// state = Modified   (may occur in addition to renamed or remapped so DON'T USE else!)
							if((cmd.cmdState&ArxCmdData.CommandState.Modified) == ArxCmdData.CommandState.Modified)
							{
								// ep2 was not moved by the earlier ReplaceText, so here the range
								// from ep to ep2 covers the macro just written.
								ep.ReplaceText(ep2, cmd.ImplCommandMacro(appClassName), 1);
							}
						}
					}
				}
			}

			// step 2: retrieve Ads symbol and command list
			cmdList.Clear();
			GetAdsSymbolList(ref cmdList, true);

			for(int i=0; i<cmdList.Count; i += 1)
			{
				ArxAdsData ads = (ArxAdsData)cmdList[i];

				// new N, modified N and state N MAY BE
				if((ads.cmdState&ArxAdsData.CommandState.New) == ArxAdsData.CommandState.New)
				{
					// new N and state = Modified
					if((ads.cmdState&ArxAdsData.CommandState.Deleted) == 0)
					{
						ep.EndOfDocument();
						ep.Insert(ads.ImplCommandMacro(appClassName) + "\r\n");
						ads.ImplCommandHandler(curClass);
					}
				}
				else
				{
					// we must find the previous definition in order to modify it
					// in fact we must find ACED_ADSSYMBOL_ENTRY_AUTO() or
					// ACED_ADSCOMMAND_ENTRY_AUTO()
					ep.StartOfDocument();
					// The symbol form is searched first and the command form only if that fails,
					// because an entry may have been written in either form.
					bool bRes = ep.FindPattern(@"^\s*ACED_ADSSYMBOL_ENTRY_AUTO\s*\((" + appClassName + 
												@")\s*,[ \t\n\r\f\v]*(" + ads.orgSymbolName + 
												@")\s*,[ \t\n\r\f\v]*(true|false)\s*\)\s*$", 
												(int)vsFindOptions.vsFindOptionsRegularExpression, ref ep2, ref tre);

					if(bRes == false)
					{
						// try as a command symbol if not found as a symbol
						bRes = ep.FindPattern(@"^\s*ACED_ADSCOMMAND_ENTRY_AUTO\s*\((" + appClassName + 
												@")\s*,[ \t\n\r\f\v]*(" + ads.orgSymbolName + 
												@")\s*,[ \t\n\r\f\v]*(true|false)\s*\)\s*$", 
												(int)vsFindOptions.vsFindOptionsRegularExpression, ref ep2, ref tre);
					}

					// ads symbol definition has been found	
					if(bRes)
					{
						// state = Deleted
						if((ads.cmdState&ArxAdsData.CommandState.Deleted) == ArxAdsData.CommandState.Deleted)
						{
							ep.Delete(ep2);
							// ADS handlers are named "ads_" + symbol, the same rule
							// ImplCommandHandler uses.
							warningMsg += "\nFunction " + appClassName + "::ads_" + 
											ads.orgSymbolName + " has been left in your project!\nPlease remove it if accurate.";
						}
						else
						{
							// state = Renamed
							if((ads.cmdState&ArxAdsData.CommandState.Renamed) == ArxAdsData.CommandState.Renamed)
							{
								// we must renamed the function
								ep.ReplaceText(ep2, ads.ImplCommandMacro(appClassName), 1);

								try
								{
									// Renaming keeps the existing body; a new handler is made only
									// if the old one cannot be found.
									VCCodeFunction func = (VCCodeFunction)curClass.Functions.Item("ads_" + ads.orgSymbolName);
									func.Comment = "----- ads_" + ads.symbolName + " command";
									func.Name = "ads_" + ads.symbolName;
								}
								catch
								{
									warningMsg += "\nFunction " + appClassName + "::ads_" + ads.orgSymbolName + 
													" wasn't found!\nA new function named ads_" + ads.symbolName + 
													" has been implemented to replace it.";
									ads.ImplCommandHandler(curClass);
								}
							}

							// state = Modified   (may occur in addition to renamed or remapped so DON'T USE else!)
							if((ads.cmdState&ArxAdsData.CommandState.Modified) == ArxAdsData.CommandState.Modified)
							{
								ep.ReplaceText(ep2, ads.ImplCommandMacro(appClassName), 1);
							}
						}
					}
				}
			}

			// warnings
			if(warningMsg != "") MessageBox.Show(warningMsg, ""); 
		}
	}
}
