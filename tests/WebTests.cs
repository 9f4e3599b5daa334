/*
 * Runs the Code Gallery command against a local HTTP listener, and the LiveUpdate check against
 * text given directly. The gallery test sets the default web proxy to the listener, which answers
 * every request with the current zip. It checks that the toolbox gets a single ARX tab whose items
 * are replaced on each later run. The LiveUpdate test calls the static check on INI-style text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Thread = System.Threading.Thread;
using ArxAddInWiz.Web;
using ArxHost;
using EnvDTE;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ArxAddInWiz.Tests
{
	// Code Gallery and LiveUpdate as the runs reach the update server: through the HTTP proxy.
	public class WebTests
	{
		/// <summary>
		/// One tab with two items, a function and a code fragment; the test checks the text of the
		/// second.
		/// </summary>
		const string Gallery = "<CodeGallery><Tab name=\"ARX\">"
			+ "<Function name=\"print\">acutPrintf(msg);</Function>"
			+ "<CodeFragment name=\"open\">acdbOpenObject(pEnt, id, AcDb::kForRead);</CodeFragment>"
			+ "</Tab></CodeGallery>";

		static byte[] Zip(string xml)
		{
			MemoryStream mem = new MemoryStream();
			// Disposing the zip stream finishes the archive before the bytes are taken; ToArray
			// still works on a closed MemoryStream.
			using (ZipOutputStream zip = new ZipOutputStream(mem))
			{
				zip.PutNextEntry(new ZipEntry("CodeGallery.xml"));
				byte[] data = Encoding.UTF8.GetBytes(xml);
				zip.Write(data, 0, data.Length);
			}
			return mem.ToArray();
		}

		[Fact]
		public void CodeGalleryFillsTheToolboxAndReplacesItsItemsOnTheNextRun()
		{
			// first a gallery with an unnamed entry, which ends its run as invalid XML
			byte[] zip = Zip(Gallery.Replace("<Function name=\"print\">", "<Function>"));
			int served = 0;
			HttpListener server = new HttpListener();
			// A random port from 20000 to 29999 makes a clash with a port already in use less
			// likely.
			int port = new Random().Next(20000, 30000);
			server.Prefixes.Add("http://*:" + port + "/");
			server.Start();
			new Thread(delegate ()
			{
				try
				{
					while (true)
					{
						// Every request, whatever its URL, gets the current value of zip; the
						// delegate reads the variable, so reassigning it below changes what later
						// requests receive.
						HttpListenerContext ctx = server.GetContext();
						ctx.Response.ContentLength64 = zip.Length;
						ctx.Response.OutputStream.Write(zip, 0, zip.Length);
						ctx.Response.Close();
						served++;
					}
				}
				catch (Exception) { } // the listener is stopped
			}) { IsBackground = true }.Start();
			// The add-in's requests go to the listener as proxy, so no outside server is
			// contacted.
			WebRequest.DefaultWebProxy = new WebProxy("http://localhost:" + port + "/");

			Host.Dte = new DteImpl();
			Host.Form = new MainForm();
			WindowImpl tb = new WindowImpl();
			tb.ObjectKind = WindowsImpl.ToolBoxGuid;
			tb.Object = Host.Dte.ToolWindows.ToolBox;
			Host.Dte.Windows.Items.Add(tb);
			CodeGallery gallery = new CodeGallery((_DTE)Host.Dte.P);
			try
			{
				Assert.True(gallery.Exec(null, null));
				for (int i = 0; i < 100 && served < 2; i++) // the connection test and the download
					Thread.Sleep(100);
				zip = Zip(Gallery);
				bool started = false;
				// After the failed first run, Exec can return false for a while, so it is retried
				// until it starts.
				for (int i = 0; i < 100 && !(started = gallery.Exec(null, null)); i++)
					Thread.Sleep(100);
				Assert.True(started);
				// the second run deletes and adds again the items of the first
				Impl[] before = new Impl[0];
				for (int run = 0; run < 2; run++)
				{
					if (run > 0)
						Assert.True(gallery.Exec(null, null));
					TabImpl tab = null;
					// Waits for the tab to hold two items, none of them left from the previous
					// run; in the first round before is empty, so any two items will do.
					for (int i = 0; i < 100 && (tab == null || tab.ToolBoxItems.Items.Count < 2
						|| Array.Exists(before, tab.ToolBoxItems.Items.Contains)); i++)
					{
						Thread.Sleep(100);
						tab = Host.Dte.ToolWindows.ToolBox.ToolBoxTabs.Items.Count > 0
							? (TabImpl)Host.Dte.ToolWindows.ToolBox.ToolBoxTabs.Items[0] : null;
					}
					Assert.Equal("ARX", tab.Name);
					Assert.Single(Host.Dte.ToolWindows.ToolBox.ToolBoxTabs.Items);
					Assert.Equal(2, tab.ToolBoxItems.Items.Count);
					Assert.False(Array.Exists(before, tab.ToolBoxItems.Items.Contains));
					Assert.Equal("acdbOpenObject(pEnt, id, AcDb::kForRead);", ((ToolBoxItemImpl)tab.ToolBoxItems.Items[1]).Data);
					// Kept so that the next run can be checked for new item objects.
					before = tab.ToolBoxItems.Items.ToArray();
				}
			}
			finally
			{
				// Stopping the listener makes GetContext throw, which ends the serving thread; the
				// proxy is reset so that later tests connect directly.
				server.Stop();
				WebRequest.DefaultWebProxy = null;
			}
		}

		[Fact]
		public void LiveUpdateReadsTheVersionOfItsOwnSection()
		{
			new Connect();
			string version, url;
			// Only the ArxAddInWiz section counts; the 99 under Other is ignored.
			Assert.True(LiveUpdateDlg.CheckUpdate("[Other]\nVersion=99, 0, 0, 0\n[ArxAddInWiz]\nVersion=10, 0, 2, 0\nUrl=http://u/x.zip\n", out version, out url));
			Assert.Equal("10, 0, 2, 0", version);
			Assert.Equal("http://u/x.zip", url);
			// CRLF line ends are read too; this returns false yet still reports the version.
			Assert.False(LiveUpdateDlg.CheckUpdate("[ArxAddInWiz]\r\nVersion=10, 0, 1, 0\r\n", out version, out url));
			Assert.Equal("10, 0, 1, 0", version);
			Assert.False(LiveUpdateDlg.CheckUpdate("[Other]\nVersion=99, 0, 0, 0\n", out version, out url));
			// Without its own section, version stays null.
			Assert.Null(version);
		}
	}
}
