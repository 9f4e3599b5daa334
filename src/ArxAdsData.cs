using System;
using EnvDTE;
using Microsoft.VisualStudio.VCCodeModel;
using System.Windows.Forms;

namespace ArxAddInWiz
{
	/// <summary>
	/// DESCRIPTION:	This class implements methods to parse and to manage all Arx C+ ADS symbols and defines
	///					ACED_ADSYMBOL_ENTRY_AUTO() && ACED_ADSCOMMAND_ENTRY_AUTO()
	///					maintained in the StdAfx.h file.
	/// </summary>
	public class ArxAdsData
	{
		// constant values for ads states
		public enum CommandState {Normal=0, New=(1<<0), Modified=(1<<1), Deleted=(1<<2), Renamed=(1<<3)};

		public ArxCmdDefs cmdDefs = null;
		/// <summary>
		/// The macro kind is kept so that rewriting it gives back the same ADSCOMMAND or ADSSYMBOL
		/// form.
		/// </summary>
		public bool	bCommandType;				// TRUE when type is ACED_ADSCOMMAND
		public string orgSymbolName;
		public string symbolName;
		public bool bRegFuncCmd;				// TRUE when the ACED_ADSCOMMAND or ACED_ADSSYMBOL are not
												// registred by acedDefun()
		public CommandState cmdState;

		protected ArxAdsData()
		{
		}

		/// <summary>
		/// Create a new instance of this class. We should only have one instance per
		/// project and it should be a public member of the AddIn class
		/// </summary>
		public ArxAdsData(ArxCmdDefs defs)
		{
			cmdDefs = defs;
			bCommandType = false;
		}

		/// <summary>
		/// Unlike the command copy constructor, the copy starts as Normal, not New.
		/// </summary>
		public ArxAdsData(ref ArxAdsData ads)
		{
			cmdDefs = ads.cmdDefs;
			bCommandType = ads.bCommandType;
			symbolName = orgSymbolName = ads.symbolName;
			bRegFuncCmd = ads.bRegFuncCmd;
			cmdState = CommandState.Normal;
		}

		/// <summary>
		/// Determine if this symbol has been modified
		/// </summary>
		/// <returns>return true if some commands have been modified</returns>
		public bool IsDirty()
		{
			return cmdState != CommandState.Normal;
		}

		/// <summary>
		/// ParseDefinition() parses one Arx Ads Command or Symbol define to retrieve all informations
		/// </summary>
		public void ParseDefinition(Array cmdDef)
		{
			bCommandType = false;

			// For ADS macros index 2 is the symbol, with index 1 being the class name.
			symbolName = (string)cmdDef.GetValue(2);
			symbolName = symbolName.ToLower();	// can't handle this in resedit, so force symbolName to LowerCase
			orgSymbolName = symbolName;

			// is this an ADSCOMMAND or ADSSYMBOL
			if(((string)cmdDef.GetValue(0)).IndexOf("ACED_ADSCOMMAND_ENTRY_AUTO") != -1)
			{
				bCommandType = true;
			}
			
			// define acedDefun in command handler
			bRegFuncCmd = ((string)cmdDef.GetValue(3) == "true");

			cmdState = CommandState.Normal;
		}

		/// <summary>
		/// implCommandMacro() builds an ACED_ADSSYMBOL_ENTRY_AUTO() entry
		/// according to this class data
		/// </summary>
		public string ImplCommandMacro(string className)
		{
			return (bCommandType ? "ACED_ADSCOMMAND_ENTRY_AUTO(" : "ACED_ADSSYMBOL_ENTRY_AUTO(") 
													+ className + ", " 
													+ symbolName + ", " 
													+ bRegFuncCmd.ToString().ToLower() + ")";
		}

		/// <summary>
		/// implCommandHandler() implements an arx ads command or symbol handler
		/// in the project class code
		/// </summary>
		public void ImplCommandHandler(VCCodeClass vcClass)
		{
			try
			{
				// Item throws when the function is missing, so an existing handler is never
				// replaced.
				vcClass.Functions.Item("ads_" + symbolName);
			}
			catch
			{
				VCCodeFunction func = (VCCodeFunction)vcClass.AddFunction("ads_" + symbolName, vsCMFunction.vsCMFunctionFunction,
																						 "static int", -1, vsCMAccess.vsCMAccessPublic, null);

				func.Comment = "----- ads_" + symbolName + " symbol (do not rename)";
				func.BodyText = "//----- Remove the following line if you do not expect any argument for this ADS function\r\n" + 
								"struct resbuf *pArgs =acedGetArgs () ;\r\n\r\n" +
								"// TODO: add your code here\r\n\r\n" + 
								"// TODO: Replace the following line by your returned value if any\r\n" +
								"acedRetVoid () ;\r\n\r\n" +
								"return (RSRSLT) ;\r\n";
			}
		}
	}
}
