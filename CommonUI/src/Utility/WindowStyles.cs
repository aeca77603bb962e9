using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CommonUI.Utility
{
	/// <summary>
	/// Reads a window's live Win32 style bits, to confirm that the clipping and
	/// compositing styles are actually in effect at run time.
	///
	/// GetWindowLongPtr rather than GetWindowLong, so that the full style value
	/// is read on 64-bit Windows.
	/// </summary>
	public static class WindowStyles
	{
		private const int GWL_STYLE = -16;
		private const int GWL_EXSTYLE = -20;

		/// <summary>
		/// The style and extended-style words are separate values, so WS_CLIPCHILDREN and
		/// WS_EX_COMPOSITED share a bit value without clashing.
		/// </summary>
		private const long WS_CLIPCHILDREN = 0x02000000;
		private const long WS_CLIPSIBLINGS = 0x04000000;
		private const long WS_EX_COMPOSITED = 0x02000000;
		private const long WS_EX_TRANSPARENT = 0x00000020;

		[DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
		private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
		private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		private static long ReadWindowLong(IntPtr hWnd, int nIndex)
		{
			return IntPtr.Size == 8 ? (long) GetWindowLongPtr(hWnd, nIndex) : GetWindowLong(hWnd, nIndex);
		}

		/// <summary>
		/// Describes the clip, composited and transparent style bits of the
		/// control's own window.
		/// </summary>
		public static string Describe(Control control)
		{
			ArgumentNullException.ThrowIfNull(control);

			// Reading Handle on a control with no window would create one, so a disposed or
			// not-yet-created control is reported rather than touched.
			if (control.IsDisposed || !control.IsHandleCreated)
			{
				return "no window";
			}

			// The pointer-sized result widens to long, so the bit tests work the same in 32-bit
			// and 64-bit processes.
			long style = ReadWindowLong(control.Handle, GWL_STYLE);
			long exStyle = ReadWindowLong(control.Handle, GWL_EXSTYLE);

			bool clipChildren = (style & WS_CLIPCHILDREN) != 0;
			List<string> bits = new List<string>
			{
				clipChildren
					? "clipChildren=yes"
					: "clipChildren=NO  <- this window may paint over its children",
				"clipSiblings=" + ((style & WS_CLIPSIBLINGS) != 0 ? "yes" : "no"),
			};
			if ((exStyle & WS_EX_COMPOSITED) != 0)
			{
				bits.Add("composited");
			}
			if ((exStyle & WS_EX_TRANSPARENT) != 0)
			{
				bits.Add("transparent");
			}

			return string.Join(", ", bits);
		}
	}
}
