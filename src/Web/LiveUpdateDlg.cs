using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ArxAddInWiz.WebDownload;
using Thread = System.Threading.Thread;

namespace ArxAddInWiz.Web
{
	/// <summary>
	/// Checks the update instructions (Connect.szLiveUpateInstructionsUrl, an INI file with one
	/// section per add-in: Version and Url of the update) against Connect.LiveUpdateVersion, tells
	/// the user whether an update is available and downloads it when asked.
	/// </summary>
	public class LiveUpdateDlg : Form
	{
		private Label mVersions = new Label();
		private Label mStatus = new Label();
		private Button mDownload = new Button();
		private Button mClose = new Button();
		private string mUrl;

		public LiveUpdateDlg()
		{
			Text = "LiveUpdate";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ClientSize = new Size(380, 110);
			mVersions.SetBounds(12, 12, 356, 20);
			mVersions.Text = "Installed version: " + Connect.LiveUpdateVersion;
			mStatus.SetBounds(12, 40, 356, 20);
			mStatus.Text = "Checking for an update ...";
			mDownload.SetBounds(176, 74, 110, 24);
			mDownload.Text = "Download ...";
			mDownload.Enabled = false;
			mDownload.Click += new EventHandler(OnDownload);
			mClose.SetBounds(292, 74, 76, 24);
			mClose.Text = "Close";
			mClose.Click += new EventHandler(OnClose);
			Controls.AddRange(new Control[] { mVersions, mStatus, mDownload, mClose });
			Load += new EventHandler(OnLoad);
		}

		/// <summary>
		/// Reads Version and Url from the section named Connect.LiveUpdateKey (e.g. "[ArxAddInWiz]")
		/// and returns true when that version ("10, 0, 1, 0" form) is newer than LiveUpdateVersion.
		/// version is null when the section or its Version is missing.
		/// </summary>
		public static bool CheckUpdate(string instructions, out string version, out string url)
		{
			version = null;
			url = null;
			bool inSection = false;
			foreach (string raw in instructions.Split('\n'))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (line.StartsWith("["))
					inSection = string.Equals(line, Connect.LiveUpdateKey, StringComparison.OrdinalIgnoreCase);
				else if (inSection && eq > 0)
				{
					string key = line.Substring(0, eq).Trim();
					if (string.Equals(key, "Version", StringComparison.OrdinalIgnoreCase))
						version = line.Substring(eq + 1).Trim();
					else if (string.Equals(key, "Url", StringComparison.OrdinalIgnoreCase))
						url = line.Substring(eq + 1).Trim();
				}
			}
			Version available, installed;
			return version != null
				&& Version.TryParse(version.Replace(" ", "").Replace(',', '.'), out available)
				&& Version.TryParse(Connect.LiveUpdateVersion.Replace(" ", "").Replace(',', '.'), out installed)
				&& available > installed;
		}

		private void OnLoad(object sender, EventArgs e)
		{
			DownloadThread dlThread = new DownloadThread();
			dlThread.DownloadUrl = Connect.szLiveUpateInstructionsUrl;
			dlThread.CompleteCallback += new DownloadCompleteHandler(InstructionsDlComplete);
			Thread thread = new Thread(new System.Threading.ThreadStart(dlThread.Download));
			thread.IsBackground = true;
			thread.Start();
		}

		private void InstructionsDlComplete(byte[] dataDownloaded)
		{
			// runs on the download thread: the labels are set on the dialog's own thread
			if (!IsDisposed)
				BeginInvoke(new DownloadCompleteHandler(ShowResult), new object[] { dataDownloaded });
		}

		private void ShowResult(byte[] dataDownloaded)
		{
			string version = null;
			bool newer = dataDownloaded != null
				&& CheckUpdate(Encoding.UTF8.GetString(dataDownloaded), out version, out mUrl);
			if (version == null)
			{
				mStatus.Text = dataDownloaded == null ? "The update server could not be reached."
					: "The update instructions hold no entry for " + Connect.AddInProductName + ".";
				return;
			}
			mVersions.Text = "Installed version: " + Connect.LiveUpdateVersion + "    Available: " + version;
			mStatus.Text = newer ? "An update is available." : "No update is available.";
			mDownload.Enabled = newer && mUrl != null;

			XmlConfigurator.XmlConfig config = new XmlConfigurator.XmlConfig(Connect.AddInCompany,
				Connect.AddInProductName, Connect.AddInBaseConfigName);
			config.SetValueAt(".//Autodesk/Wizards/ObjectARX/LiveUpdate/LastDate",
				DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
			config.Save();
		}

		private void OnDownload(object sender, EventArgs e)
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.FileName = Path.GetFileName(new Uri(mUrl).LocalPath);
			if (dlg.ShowDialog(this) != DialogResult.OK)
				return;
			byte[] data = new ArxAddInWiz.WebDownload.WebDownload().Download(mUrl, null);
			if (data == null)
			{
				mStatus.Text = "The update could not be downloaded.";
				return;
			}
			File.WriteAllBytes(dlg.FileName, data);
			mStatus.Text = "The update was saved to " + dlg.FileName;
		}

		private void OnClose(object sender, EventArgs e)
		{
			Close();
		}
	}
}
