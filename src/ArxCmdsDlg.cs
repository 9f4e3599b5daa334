using System.Collections;
using System.Windows.Forms;

namespace ArxAddInWiz
{
	// Skeleton so the build passes; the dialog itself is being written (issue 7).
	public class ArxCmdsDlg : Form
	{
		public ArxCmdData cmdDblClick;
		public ArxAdsData adsDblClick;

		public ArxCmdsDlg(EnvDTE._DTE devenv, ref System.Array projectsDefs)
		{
		}
	}
}
