using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CommonUI.Utility
{
	/// <summary>
	/// Provides methods to call native external dlls
	/// </summary>
	public class NativeMethods
	{
		/// <summary>
		/// Registered by name, so every running copy gets the same message number and can recognise
		/// the signal from another copy.
		/// </summary>
		public static readonly int WM_BRING_TO_FRONT = RegisterOrNone("WM_SHOWME");

		// Where user32 is absent (Mono on Linux) no copy can send the message; -1 matches no message.
		private static int RegisterOrNone(string message)
		{
			try { return RegisterWindowMessage(message); }
			catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return -1; }
		}
		private struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		public const int WM_COPYDATA = 0x004A;

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

		[DllImport("user32")]
		public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

		[DllImport("user32")]
		public static extern int RegisterWindowMessage(string message);

		[DllImport("user32.dll")]
		public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

		public static void BringWindowToFront(IntPtr hWnd)
		{
			PostMessage(hWnd, WM_BRING_TO_FRONT, IntPtr.Zero, IntPtr.Zero);
		}

		public static void SendStringToOtherApp(string str, IntPtr hWnd)
		{
			COPYDATASTRUCT cds;
			cds.dwData = new IntPtr(1);
			// Counts the terminating null, because StringToHGlobalAnsi writes a zero after the
			// text; this byte count only matches when each character becomes one ANSI byte.
			cds.cbData = str.Length + 1;
			cds.lpData = Marshal.StringToHGlobalAnsi(str);
			IntPtr ptrCopyDataStruct = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
			Marshal.StructureToPtr(cds, ptrCopyDataStruct, false);
			// SendMessage blocks until the receiver has handled WM_COPYDATA, so both buffers may
			// be freed straight after it returns.
			SendMessage(hWnd, NativeMethods.WM_COPYDATA, IntPtr.Zero, ptrCopyDataStruct);
			Marshal.FreeHGlobal(cds.lpData);
			Marshal.FreeHGlobal(ptrCopyDataStruct);
		}

		public static string ReadStringFromMessage(System.Windows.Forms.Message m)
		{
			// Valid only while the WM_COPYDATA message is being handled; the sender frees the data
			// as soon as the call returns.
			COPYDATASTRUCT data = (COPYDATASTRUCT) Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
			return Marshal.PtrToStringAnsi(data.lpData);
		}

		/// <summary>
		/// Finds a window by using the prefix of the title text
		/// </summary>
		/// <param name="prefix">Prefix</param>
		/// <returns>A pointer to the window</returns>
		public static IntPtr FindWindowForPartialName(string prefix)
		{
			// Held in static fields because the callback cannot capture state; concurrent calls
			// would overwrite each other's prefix and result.
			windowPrefix = prefix;
			windowHandle = IntPtr.Zero;

			EnumWindows(new EnumWindowsFunctionDelegate(EnumWindowsCallBack), 0);

			// The handle is reset before each search, so when nothing matches this returns zero.
			return windowHandle;
		}

		/// <summary>
		/// Gets window's handles, and compares the first part of their titles to windowPrefix.
		/// </summary>
		/// <param name="hwnd">Current handle being compared</param>
		/// <param name="lParam">Not used</param>
		/// <returns>Only returns true if the current window's caption being iterated is not what we are looking for</returns>
		private static bool EnumWindowsCallBack(int hwnd, int lParam)
		{
			//Get the window's title
			StringBuilder stringBuilder = new StringBuilder(GetWindowTextLength(hwnd) + 1);
			// The buffer is sized to the title length plus one, but up to 1000 characters are
			// allowed; the title length is the real bound.
			GetWindowText(hwnd, stringBuilder, 1000);
			string windowText = stringBuilder.ToString();
			// Matching is culture-sensitive and case-sensitive, and the first window in
			// enumeration order whose title starts with the prefix wins.
			if (windowPrefix != null && windowText.StartsWith(windowPrefix))
			{
				windowHandle = new IntPtr(hwnd);
				return false; // Stop  enumeration of windows
			}

			return true; // Keep enumerating windows
		}

		private static string windowPrefix = null;
		private static IntPtr windowHandle = IntPtr.Zero;

		#region Platform Invokations

		internal delegate int EnumChildWindowsFunctionDelegate(IntPtr hwnd, IntPtr lparam);

		/// <summary>
		/// This delegate is used to FindWindowForPartialName
		/// </summary>
		/// <param name="hwnd">The handle of the window being enumerated</param>
		/// <param name="lParam">This is a value you can pass to the EnumWindows() function as a second parameter. You are free to pass any value, including zero</param>
		/// <returns>If the return value is false, the EnumWindows() loop ends and returns zero</returns>
		public delegate bool EnumWindowsFunctionDelegate(int hwnd, int lParam);
		[DllImport("user32.dll", SetLastError = false)]
		private extern static int EnumWindows(EnumWindowsFunctionDelegate callPtr, int lPar);

		[DllImport("User32.Dll", EntryPoint = "GetWindowText")]
		public static extern void GetWindowText(int h, StringBuilder s, int nMaxCount);

		[DllImport("User32.Dll", EntryPoint = "GetWindowTextLength")]
		public static extern int GetWindowTextLength(int h);

		[DllImport("user32")]
		public static extern bool ChangeWindowMessageFilter(uint msg, uint flags);
		#endregion
	}
}
