/*
 * Round-trips the command and ADS symbol entries of a copied sample project's acrxEntryPoint.cpp
 * through ArxCmdDefs. Load copies the sample to a fresh temporary folder, can edit the entry file,
 * opens the solution in a new host and reads the definitions. Write has them written back and
 * returns the file text from disk, and Reload reads that text again with a new ArxCmdDefs. Every
 * test must call Load first, since it sets the entryItem field that Write and Reload use.
 */
using System;
using System.Collections;
using System.IO;
using ArxHost;
using EnvDTE;
using Xunit;

// The tests share the stand-in host's static DTE.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArxAddInWiz.Tests
{
	// Reads and writes the sample's acrxEntryPoint.cpp through ArxCmdDefs, over the stand-in host's
	// text buffers and VC code model.
	public class ArxCmdsTests
	{
		/// <summary>
		/// Set by Load and used by Write and Reload, so it always refers to the entry file of the
		/// most recent Load.
		/// </summary>
		ItemImpl entryItem;

		// edit: the text to replace in the sample's acrxEntryPoint.cpp, then its replacement.
		ArxCmdDefs Load(params string[] edit)
		{
			// A new folder per call keeps one test's edits off the sample and off other tests.
			string dir = Path.Combine(Path.GetTempPath(), "arxcmds-" + Guid.NewGuid().ToString("N"));
			string sample = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the output folder until an ancestor holds the sample, so the test does
			// not depend on how deep the build output sits.
			while (!Directory.Exists(Path.Combine(sample, "stubs/sample")))
				sample = Path.GetDirectoryName(sample);
			sample = Path.Combine(sample, "stubs/sample");
			foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
			{
				// Keeps the path below the sample root: sample\SampleArx\x.cpp becomes
				// dir\SampleArx\x.cpp, and the + 1 skips the separator.
				string to = Path.Combine(dir, f.Substring(sample.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(f, to);
				// Only the entry file is edited, and only when a pair is given; every occurrence
				// of edit[0] is replaced.
				if (edit.Length > 0 && f.EndsWith("acrxEntryPoint.cpp"))
					File.WriteAllText(to, File.ReadAllText(to).Replace(edit[0], edit[1]));
			}
			// A new host per load, so no solution from an earlier test is reused.
			Host.Dte = new DteImpl();
			Host.Dte.Solution = SolutionImpl.Load(Path.Combine(dir, "Sample.arxsln"));
			ProjectImpl project = Host.Dte.Solution.Startup;
			entryItem = (ItemImpl)project.ProjectItems.Find("acrxEntryPoint.cpp");
			ArxCmdDefs defs = new ArxCmdDefs();
			defs.project = (Project)project.P;
			// The test fails at once if the entries can't be read.
			Assert.True(defs.LoadDefinitions((ProjectItem)entryItem.P));
			return defs;
		}

		string Write(ArxCmdDefs defs)
		{
			defs.ImplementDefinitions((ProjectItem)entryItem.P);
			// Reads the written file from disk, so the assertions check what ImplementDefinitions
			// saved.
			return File.ReadAllText(ArxHost.Buffer.N(entryItem.Path));
		}

		static ArrayList Commands(ArxCmdDefs defs)
		{
			ArrayList list = new ArrayList();
			defs.GetArxCommandList(ref list, false);
			return list;
		}

		[Fact]
		public void ReadsTheEntriesAndWritesNewOnesWithTheirHandlers()
		{
			ArxCmdDefs defs = Load();
			Assert.Equal("CSampleArxApp", ArxCmdDefs.appClassName);
			ArrayList cmds = Commands(defs);
			Assert.Equal(2, cmds.Count);
			ArxCmdData hello = defs.FindGroup("AdskSample").FindCommand("Hello");
			Assert.True(hello.bTransparent);
			Assert.Equal("HELLO", hello.localizedName);
			ArxCmdData add = defs.FindGroup("AdskSample").FindCommand("AddEntity");
			Assert.False(add.bTransparent);
			Assert.Equal(ArxCmdData.LockingModeEnum.Shared_Read, add.lockMode);
			Assert.False(defs.FindAdsSymbol("sampleadd").bRegFuncCmd);
			// A freshly read set has nothing to write; the command and symbol added below with
			// state New are what make it dirty.
			Assert.False(defs.IsDirty());

			ArxCmdData cmd = defs.FindGroup("AdskSample").AddCommand("Draw", "DRAW");
			cmd.cmdState = ArxCmdData.CommandState.New;
			ArxAdsData ads = new ArxAdsData(defs);
			// A new symbol gets the same name in both fields, while a rename, as in the last test,
			// changes only symbolName.
			ads.symbolName = ads.orgSymbolName = "samplesub";
			ads.cmdState = ArxAdsData.CommandState.New;
			defs.adsSymbols.Add(ads);
			Assert.True(defs.IsDirty());
			string text = Write(defs);

			// Draw is written with ACRX_CMD_TRANSPARENT though no flag was set, and each new entry
			// gets a handler: group plus command for a command, ads_ plus symbol for a symbol.
			Assert.Contains("ACED_ARXCOMMAND_ENTRY_AUTO(CSampleArxApp, AdskSample, Draw, DRAW, ACRX_CMD_TRANSPARENT, NULL)", text);
			Assert.Contains("ACED_ADSSYMBOL_ENTRY_AUTO(CSampleArxApp, samplesub, false)", text);
			Assert.Contains("static void AdskSampleDraw", text);
			Assert.Contains("static int ads_samplesub", text);
			ArxCmdDefs again = Reload(text);
			// The two entries read at first plus Draw.
			Assert.Equal(3, Commands(again).Count);
			Assert.NotNull(again.FindAdsSymbol("samplesub"));
		}

		// Reads the definitions from the written text again.
		ArxCmdDefs Reload(string text)
		{
			ArxCmdDefs defs = new ArxCmdDefs();
			// Brings the code model up to date with the written text before it is read again.
			entryItem.Code.Synchronize();
			Assert.True(defs.LoadDefinitions((ProjectItem)entryItem.P));
			return defs;
		}

		[Fact]
		public void ReadsAnEntryWhoseClosingParenthesisIsOnTheNextLine()
		{
			ArxCmdDefs defs = null;
			// Reading runs on a background thread so that a read that never ends fails the test
			// after 20 seconds instead of blocking the run; as a background thread it doesn't keep
			// the process alive.
			System.Threading.Thread load = new System.Threading.Thread(delegate ()
			{
				// Moves the closing parenthesis of the sampleadd entry onto a line of its own.
				defs = Load("sampleadd, false)", "sampleadd, false\n)");
			});
			load.IsBackground = true;
			load.Start();
			Assert.True(load.Join(20000), "reading the entries does not end");
			Assert.Equal(2, Commands(defs).Count);
			Assert.NotNull(defs.FindAdsSymbol("sampleadd"));
		}

		[Fact]
		public void RenamesAndModifiesEntriesInPlace()
		{
			ArxCmdDefs defs = Load();
			ArxCmdData hello = defs.FindGroup("AdskSample").FindCommand("Hello");
			hello.internationalName = "Greet";
			// Only internationalName changes; localizedName stays HELLO, as the written entry
			// shows.
			hello.cmdState = ArxCmdData.CommandState.Renamed;
			ArxCmdData add = defs.FindGroup("AdskSample").FindCommand("AddEntity");
			add.bNoHistory = true;
			add.cmdState = ArxCmdData.CommandState.Modified;
			ArxAdsData ads = defs.FindAdsSymbol("sampleadd");
			ads.symbolName = "samplesum";
			ads.cmdState = ArxAdsData.CommandState.Renamed;
			string text = Write(defs);

			Assert.Contains("ACED_ARXCOMMAND_ENTRY_AUTO(CSampleArxApp, AdskSample, Greet, HELLO, ACRX_CMD_TRANSPARENT, NULL)", text);
			Assert.Contains("static void AdskSampleGreet", text);
			// A rename renames the handler too, so no function of the old name is left.
			Assert.DoesNotContain("AdskSampleHello", text);
			// Shared_Read becomes ACRX_CMD_DOCREADLOCK beside ACRX_CMD_MODAL, and bNoHistory adds
			// ACRX_CMD_NOHISTORY.
			Assert.Contains("ACED_ARXCOMMAND_ENTRY_AUTO(CSampleArxApp, AdskSample, AddEntity, ADDENTITY, ACRX_CMD_MODAL | ACRX_CMD_DOCREADLOCK | ACRX_CMD_NOHISTORY, NULL)", text);
			Assert.Contains("ACED_ADSSYMBOL_ENTRY_AUTO(CSampleArxApp, samplesum, false)", text);
			Assert.Contains("static int ads_samplesum", text);
			Assert.DoesNotContain("int ads_sampleadd", text);
			ArxCmdDefs again = Reload(text);
			// Renamed entries replace the old ones in place, so the counts stay at two commands
			// and one symbol.
			Assert.Equal(2, Commands(again).Count);
			Assert.Equal(1, again.adsSymbols.Count);
		}
	}
}
