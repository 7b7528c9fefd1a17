using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Connector.Tools
{
	/// <summary>
	/// Saves pictures of the windows of the given processes (and, when asked, of the whole screen) as PNG files,
	/// so an error report can show what QuickBooks displayed. A picture that cannot be taken (no main window, no
	/// desktop, no user32 as under Mono on Linux) is skipped; the files that were written are returned.
	/// </summary>
	public static class ProcessScreenCapture
	{
		[StructLayout(LayoutKind.Sequential)]
		struct RECT { public int Left, Top, Right, Bottom; }

		[DllImport("user32.dll")]
		static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

		[DllImport("user32.dll")]
		static extern int GetSystemMetrics(int index);

		const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;

		public static string[] CaptureProcessScreens(Process[] processes, string folder = null, bool captureWholeScreen = false)
		{
			folder = folder ?? Path.GetTempPath();
			var files = new List<string>();
			foreach (var process in processes ?? new Process[0])
			{
				try
				{
					var handle = process.MainWindowHandle;
					if (handle == IntPtr.Zero || !GetWindowRect(handle, out var rect))
						continue;
					Capture(Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), Path.Combine(folder, $"screen_{process.ProcessName}_{process.Id}_{DateTime.Now:yyyyMMddHHmmssfff}.png"), files);
				}
				catch (Exception)
				{
				}
			}
			if (captureWholeScreen)
			{
				try
				{
					var bounds = new Rectangle(GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN), GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));
					Capture(bounds, Path.Combine(folder, $"screen_{DateTime.Now:yyyyMMddHHmmssfff}.png"), files);
				}
				catch (Exception)
				{
				}
			}
			return files.ToArray();
		}

		static void Capture(Rectangle bounds, string fileName, List<string> files)
		{
			if (bounds.Width <= 0 || bounds.Height <= 0)
				return;
			using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
			{
				using (var graphics = Graphics.FromImage(bitmap))
					graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
				bitmap.Save(fileName, ImageFormat.Png);
			}
			files.Add(fileName);
		}
	}
}
