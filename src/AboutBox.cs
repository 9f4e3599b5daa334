using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ArxAddInWiz
{
	/// <summary>
	/// Shows the add-in's product name and version, and the folder it was loaded from (mPath).
	/// </summary>
	public class AboutBox : Form
	{
		public string mPath = "";

		private Label infoLabel;
		private Button okButton;

		public AboutBox()
		{
			Text = "About " + Connect.AddInProductName;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(360, 120);

			infoLabel = new Label();
			infoLabel.Location = new Point(12, 12);
			infoLabel.Size = new Size(336, 64);
			okButton = new Button();
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.Location = new Point(273, 85);
			Controls.Add(infoLabel);
			Controls.Add(okButton);
			AcceptButton = okButton;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			Assembly a = Assembly.GetExecutingAssembly();
			infoLabel.Text = Connect.AddInProductName + "\nVersion " + a.GetName().Version + "\n\nInstalled in: " + mPath;
		}
	}
}
