using System;
using System.Runtime.InteropServices;

namespace ArxAddInWiz
{
	/// <summary>
	/// HTML Help calls: shows a topic given as "file.chm::/page.htm".
	/// </summary>
	public class HHInterop
	{
		private const int HH_DISPLAY_TOPIC = 0x0000;

		[DllImport("hhctrl.ocx", CharSet = CharSet.Auto)]
		private static extern int HtmlHelp(int hwndCaller, string pszFile, int uCommand, int dwData);

		public static int HtmlHelp_DisplayTopic(int hwnd, string topic)
		{
			return HtmlHelp(hwnd, topic, HH_DISPLAY_TOPIC, 0);
		}
	}
}
