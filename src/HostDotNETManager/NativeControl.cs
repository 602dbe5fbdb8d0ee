namespace HostDotNETManager
{
	/// <summary>
	/// The native window that hosts one control. It begins with its CWnd, so a NativeControl*
	/// cast to CWnd* reaches the window handle.
	/// </summary>
	public struct NativeControl
	{
		public Microsoft.VisualC.MFC.CWnd wnd;
	}
}
