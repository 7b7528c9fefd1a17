/*
 * Converts a path on a mapped drive letter to its UNC form with the Windows WNetGetConnection
 * call, and returns any other path unchanged.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace AlviRio
{
	[EditorBrowsable(EditorBrowsableState.Never)]
	public static class Pathing
	{
		[DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int WNetGetConnection([MarshalAs(UnmanagedType.LPTStr)]string localName, [MarshalAs(UnmanagedType.LPTStr)]StringBuilder remoteName, ref int length);

		public static string GetUNCPath(string originalPath)
		{
			// The buffer's 512-character capacity is passed as size, which the call may update.
			StringBuilder sb = new StringBuilder(512);
			int size = sb.Capacity;

			// look for the {LETTER}: combination ...
			if (originalPath.Length > 2 && originalPath[1] == ':')
			{
				// don't use char.IsLetter here - as that can be misleading
				// the only valid drive letters are a-z && A-Z.
				char c = originalPath[0];
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
				{
					// Only the drive part, such as X:, is passed. A nonzero result, as for an
					// unmapped drive, falls through to return the original path. A bare X: fails
					// the length check and is also returned unchanged.
					int error = WNetGetConnection(originalPath.Substring(0, 2),
								   sb, ref size);
					if (error == 0)
					{
						DirectoryInfo dir = new DirectoryInfo(originalPath);
						// With X: mapped to \\host\share, X:\docs\a.txt loses its root to become
						// docs\a.txt, and Path.Combine then gives \\host\share\docs\a.txt.
						string path1 = Path.GetFullPath(originalPath).Substring(Path.GetPathRoot(originalPath).Length);
						return Path.Combine(sb.ToString().TrimEnd(), path1);
					}
				}
			}
			return originalPath;
		}
	}

}
