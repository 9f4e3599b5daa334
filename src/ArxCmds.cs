/*
 * Runs a command-definition editor over the selected Visual C++ projects. Exec checks the
 * selection, ReadCommands loads one ArxCmdDefs per qualifying project from its acrxEntryPoint.cpp
 * into projectsDefs, and a modal ArxCmdsDlg edits that array in place. After OK, WriteCommands
 * writes back each changed set and resynchronizes that file's code model; Exec then looks up the
 * double-clicked entry's member function and selects its first line in a code window.
 * FindFileInProject is the shared recursive search for the entry file, used both when reading and
 * when writing.
 */
using System;
using System.Windows.Forms;

namespace ArxAddInWiz
{
	public class ArxCmds : System.Object
	{
		protected EnvDTE._DTE			devenv;

		/// <summary>
		/// One slot per selected project, at the same index as in ActiveSolutionProjects; a slot
		/// stays null when that project yielded no definitions, and WriteCommands skips null slots.
		/// </summary>
		public Array							projectsDefs;

		/// <summary>
		/// Leaves devenv null, so Exec and ReadCommands cannot run on an instance built this way.
		/// </summary>
		protected ArxCmds()
		{
		}

		public ArxCmds(EnvDTE._DTE devenvObj)
		{
			devenv = devenvObj;
		}

		/// <summary>
		/// Every path returns true, including failures, which are either reported by message box or
		/// swallowed by the catch below; neither argument is read.
		/// </summary>
		public bool Exec(object /*EnvDTE.Command*/ varIn, object varOut)
		{
			// Check the project selection

			if (((Array)devenv.ActiveSolutionProjects).Length < 1)
			{
				System.Windows.Forms.MessageBox.Show("Please select a project in the Solution Explorer!");
				return (true);
			}

			// Read the available command definitions

			if (!ReadCommands())
			{
				System.Windows.Forms.MessageBox.Show("This active project is not an ObjectARX application!");
				return (true);
			}

			// Run the 'Arx Commands' modal dialog

			ArxCmdsDlg dlg = new ArxCmdsDlg(devenv, ref projectsDefs);
			// The dialog receives projectsDefs by reference, so the edits it makes are exactly
			// what WriteCommands later writes.
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// Writing comes before the lookup so that a newly added command's function already
				// exists in the synchronized code model when CodeElementFromFullName searches for
				// it.
				try
				{
					// Dispose of the modeless dialog
					dlg.Dispose();

					// Write the current commands where they belong
					WriteCommands();

					// Locate and select the implementation
					string implName = "";
					EnvDTE.Project project = null;

					// A command's function name is its group name plus its international name,
					// e.g. group MyGrp and command Draw give MyGrpDraw; otherwise the ads entry
					// gives ads_ plus its symbol name. If neither is set, reading adsDblClick
					// throws and the catch ends the command.
					if (dlg.cmdDblClick != null)
					{
						project = dlg.cmdDblClick.group.cmdDefs.project;
						implName = dlg.cmdDblClick.group.name + dlg.cmdDblClick.internationalName;
					}
					else
					{
						project = dlg.adsDblClick.cmdDefs.project;
						implName = "ads_" + dlg.adsDblClick.symbolName;
					}

					Microsoft.VisualStudio.VCCodeModel.VCCodeModel codeModel = (Microsoft.VisualStudio.VCCodeModel.VCCodeModel)project.CodeModel;

					// Item(1) takes the first element matching ClassName::FunctionName in the
					// project's code model.
					EnvDTE.CodeElement element = codeModel.CodeElementFromFullName(ArxCmdDefs.appClassName + "::" + implName).Item(1);

					if (element != null)
					{
						Microsoft.VisualStudio.VCCodeModel.VCCodeElement e = (Microsoft.VisualStudio.VCCodeModel.VCCodeElement)element;

						// Activate the active code view, or create (and activate) a new one...
						EnvDTE.Window window = null;
						// An already open file reuses its existing window rather than opening a
						// second view.
						if (!element.DTE.ItemOperations.IsFileOpen(e.File, EnvDTE.Constants.vsViewKindCode))
						{
							window = element.DTE.ItemOperations.OpenFile(e.File, EnvDTE.Constants.vsViewKindCode);
						}
						else
						{
							window = element.DTE.Windows.Item(element.ProjectItem);
						}

						// Activate, show and select the function implementation
						window.Activate();
						element.StartPoint.TryToShow(EnvDTE.vsPaneShowHow.vsPaneShowAsIs, element.EndPoint);
										
						EnvDTE.TextSelection selection = (EnvDTE.TextSelection)element.DTE.ActiveDocument.Selection;
						// Collapse the selection at the function's start point, then extend it
						// over that whole line.
						selection.MoveToPoint(element.StartPoint, false);
						selection.SelectLine();
					}

					return (true);
				}
				catch
				{
					return (true);
				}
			}
			else
			{
				// Dispose of the modeless dialog
				dlg.Dispose();
				return (true);
			}
		}

		/// <summary>
		/// Returns true if any selected project qualifies and contains the entry file, even when
		/// LoadDefinitions then fails and that project's slot stays null.
		/// </summary>
		protected bool ReadCommands()
		{
			bool foundProjects = false;
			
			// Save as many entries as the selected projects
			Array projects = (Array)devenv.ActiveSolutionProjects;
			projectsDefs = Array.CreateInstance(typeof(ArxCmdDefs), projects.Length);
			
			// Search for `acrxEntryPoint.cpp`
			for (int i = projects.GetLowerBound(0); i <= projects.GetUpperBound(0); i++)
			{
				EnvDTE.Project project = (EnvDTE.Project)projects.GetValue(i);
			
				// Only projects of this kind are cast to VCProject; any other project keeps a null
				// slot.
				if (project.Kind == "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}")
				{
					// Only the first configuration's compiler settings are checked, and IndexOf is
					// a substring test, so any definition containing _ACRXAPP qualifies the
					// project.
					Microsoft.VisualStudio.VCProjectEngine.VCConfiguration config = (Microsoft.VisualStudio.VCProjectEngine.VCConfiguration)((Microsoft.VisualStudio.VCProjectEngine.IVCCollection)((Microsoft.VisualStudio.VCProjectEngine.VCProject)project.Object).Configurations).Item(1);
					
					Microsoft.VisualStudio.VCProjectEngine.VCCLCompilerTool tool = (Microsoft.VisualStudio.VCProjectEngine.VCCLCompilerTool)((Microsoft.VisualStudio.VCProjectEngine.IVCCollection)config.Tools).Item("VCCLCompilerTool");
					if (-1 != tool.PreprocessorDefinitions.IndexOf("_ACRXAPP"))
					{
						EnvDTE.ProjectItem entryPointItem = FindFileInProject(project.ProjectItems, "acrxEntryPoint.cpp");

						if (entryPointItem != null)
						{
							foundProjects = true;
							
							// Create a new command definition set
							ArxCmdDefs cmdDefs = new ArxCmdDefs();
							cmdDefs.projectName = project.Name;
							cmdDefs.project = project;

							// Read the entry file definitions
							if (cmdDefs.LoadDefinitions(entryPointItem))
							{
								projectsDefs.SetValue(cmdDefs, i);
							}
						}
					}
				}
			}

			return (foundProjects);
		}

		/// <summary>
		/// Only non-null, dirty sets are written; each entry file is found again by name in its own
		/// project.
		/// </summary>
		protected void WriteCommands()
		{
			foreach (ArxCmdDefs cmdDefs in projectsDefs)
			{
				if (cmdDefs != null && cmdDefs.IsDirty())
				{
					EnvDTE.ProjectItem entryItem = FindFileInProject(cmdDefs.project.ProjectItems, "acrxEntryPoint.cpp");
					// The file code model is synchronized right after writing so that later
					// code-model lookups see the new text.
					cmdDefs.ImplementDefinitions(entryItem);

					((Microsoft.VisualStudio.VCCodeModel.VCFileCodeModel)entryItem.FileCodeModel).Synchronize();
				}
			}
		}

		/// <summary>
		/// Depth-first search by exact, case-sensitive name; it descends only into physical
		/// folders, returns the first match, and returns null when nothing matches.
		/// </summary>
		protected EnvDTE.ProjectItem FindFileInProject(EnvDTE.ProjectItems projectItems, string fileName)
		{
			foreach (EnvDTE.ProjectItem item in projectItems)
			{
				if (item.Name == fileName)
				{
					return (item);
				}
				else if (item.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFolder)
				{
					EnvDTE.ProjectItem found = FindFileInProject(item.ProjectItems, fileName);
					if (found != null)
					{
						return (found);
					}
				}
			}
			
			return (null);
		}
	}
}
