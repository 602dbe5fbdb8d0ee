// Stand-ins for outside native types that the managed code points at: HWND__ is the
// Windows SDK's window-handle struct and Microsoft.VisualC.MFC.CWnd is MFC's window
// class, declared here with only the member the program reads.

public struct HWND__
{
	public int unused;
}

namespace Microsoft.VisualC.MFC
{
	public unsafe struct CWnd
	{
		public HWND__* m_hWnd;
	}
}
