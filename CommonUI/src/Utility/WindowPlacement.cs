/*
 * Saves and restores a window's Win32 placement as an XML string. GetPlacement reads the placement
 * through user32. For a window in the normal state, it replaces the stored normal rectangle with
 * the live window rectangle shifted into workspace coordinates, then serializes the struct to
 * UTF-8 XML. SetPlacement parses that XML back, sets the fields that Win32 requires, turns a
 * minimized state into normal, and applies it. restoreState also pulls a form with negative
 * coordinates back to zero. Both directions share the static encoding and serializer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using CommonUI.Components;

namespace CommonUI.Utility
{
	public class WindowPlacement
	{
		#region Window placement structures

		[Serializable]
		public struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
			public RECT(int left, int top, int right, int bottom)
			{
				this.Left = left;
				this.Top = top;
				this.Right = right;
				this.Bottom = bottom;
			}
		}

		[Serializable]
		public struct POINT
		{
			public int X;
			public int Y;
			public POINT(int x, int y)
			{
				this.X = x;
				this.Y = y;
			}
		}

		[Serializable]
		public struct WINDOWPLACEMENT
		{
			public int length;
			public int flags;
			public int showCmd;
			public POINT minPosition;
			public POINT maxPosition;
			public RECT normalPosition;
		}

		#endregion

		private const int SW_SHOWNORMAL = 1;
		private const int SW_SHOWMINIMIZED = 2;
		private const int SW_MAXIMIZE = 3;

		private static Encoding encoding = new UTF8Encoding();
		private static XmlSerializer serializer = new XmlSerializer(typeof(WINDOWPLACEMENT));

		#region External methods

		[DllImport("user32.dll")]
		private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

		[DllImport("user32.dll")]
		private static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

		[DllImport("user32.dll")]
		private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpwndpl);
		#endregion

		public static void SetPlacement(IntPtr windowHandle, string placementXml)
		{
			// A null or empty string, such as when nothing has been saved yet, leaves the window
			// as it is.
			if (string.IsNullOrEmpty(placementXml))
			{
				return;
			}

			WINDOWPLACEMENT wp;
			byte[] xmlBytes = encoding.GetBytes(placementXml);

			// Malformed XML makes Deserialize throw InvalidOperationException, which the catch
			// below swallows, so the window keeps its current placement.
			try
			{
				using (MemoryStream memoryStream = new MemoryStream(xmlBytes))
				{
					wp = (WINDOWPLACEMENT) serializer.Deserialize(memoryStream);
				}

				// SetWindowPlacement expects the struct size in length, so whatever length the XML
				// held is overwritten, and flags is cleared.
				wp.length = Marshal.SizeOf(typeof(WINDOWPLACEMENT));
				wp.flags = 0;
				// A window saved while minimized reopens in the normal state. Maximized and other
				// show commands pass through unchanged.
				wp.showCmd = (wp.showCmd == SW_SHOWMINIMIZED ? SW_SHOWNORMAL : wp.showCmd);
				SetWindowPlacement(windowHandle, ref wp);
			}
			catch (InvalidOperationException)
			{
				// Parsing placement XML failed. Fail silently.
			}
		}

		public static string GetPlacement(IntPtr windowHandle)
		{
			WINDOWPLACEMENT placement = new WINDOWPLACEMENT();
			GetWindowPlacement(windowHandle, out placement);

            // For a window that is neither maximized nor minimized, the live rectangle, converted
            // to workspace coordinates, replaces the stored normal position, so the saved placement
            // reflects where the window is now.
            if (placement.showCmd != SW_MAXIMIZE && placement.showCmd != SW_SHOWMINIMIZED)
			{
				RECT placementRect = new RECT();
				GetWindowRect(windowHandle, out placementRect);
				Screen screen = Screen.FromHandle(windowHandle);
				// Example: with a 40-pixel taskbar on the left, WorkingArea.Left minus Bounds.Left
				// is 40, so a window whose screen Left is 140 is stored with Left 100.
				int offsetX = screen.WorkingArea.Left - screen.Bounds.Left;
				int offsetY = screen.WorkingArea.Top - screen.Bounds.Top;
				placement.normalPosition = new RECT(placementRect.Left - offsetX, placementRect.Top - offsetY,
					placementRect.Right - offsetX, placementRect.Bottom - offsetY);
			}

			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (XmlTextWriter xmlTextWriter = new XmlTextWriter(memoryStream, Encoding.UTF8))
				{
					serializer.Serialize(xmlTextWriter, placement);
					// The bytes are decoded with the same UTF-8 encoding that SetPlacement uses to
					// encode them, so the string round-trips.
					byte[] xmlBytes = memoryStream.ToArray();
					return encoding.GetString(xmlBytes);
				}
			}
		}

		public static string GetPlacement(Form f)
		{
			return GetPlacement(f.Handle);
		}

		public static void restoreState(Form f, string xml)
		{
			SetPlacement(f.Handle, xml);
			int locX = f.Location.X;
			int locY = f.Location.Y;
			// Only the negative axis is clamped. A form at (-8, 20) after restoring moves to (0,
			// 20), and a form at (30, 40) is left alone.
			if (locX < 0 || locY < 0)
			{
				if (locX < 0)
				{
					locX = 0;
				}
				if (locY < 0)
				{
					locY = 0;
				}
				f.Location = new Point(locX, locY);
			}
		}
	}
}
