/*
 * Stops and restarts painting of a control by sending WM_SETREDRAW through user32; calls should be
 * paired, and ResumeDrawing refreshes to repaint what changed meanwhile.
 */
using System;
using System.Runtime.InteropServices;

namespace CommonUI.Utility
{
	using System.Runtime.CompilerServices;
	using System.Windows.Forms;

	public class DrawingControl
	{
		const int WM_SETREDRAW = 11; [DllImport("user32.dll")]
		public extern static int SendMessage(IntPtr hWnd, int wMsg, bool wParam, int lParam);
		public static void SuspendDrawing(Control parent)
		{ 
			SendMessage(parent.Handle, WM_SETREDRAW, false, 0);
		}

		public static void ResumeDrawing(Control parent)
		{ 
			SendMessage(parent.Handle, WM_SETREDRAW, true, 0);
			parent.Refresh();
		}
	}
}
