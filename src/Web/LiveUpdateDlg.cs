using System.Windows.Forms;

namespace ArxAddInWiz.Web
{
	// Skeleton so the build passes; the dialog itself is being written (issue 9).
	public class LiveUpdateDlg : Form
	{
	}
}
