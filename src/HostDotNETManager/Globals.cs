using System.Windows.Forms;

namespace HostDotNETManager
{
	internal class Globals
	{
		public static bool AssembliesLoaded = false;

		/// <summary>
		/// Returns the live control whose handle the window holds.
		/// </summary>
		public static unsafe Control ControlFromWindow(Microsoft.VisualC.MFC.CWnd* wnd) {

			return Control.FromHandle((System.IntPtr)wnd->m_hWnd);
		}
	}
}
