/*
 * Reports whether a path's root is a drive the system lists as a network drive, and finds a path's
 * root. Both methods swallow any exception and give false or null.
 */
using System;
using System.IO;
using System.Linq;

namespace TalraVan.Utils
{
	public static class DriveHelper
	{
		public static bool IsNetworkLetteredDrive(string path)
		{
			try
			{
				var drive = Path.GetPathRoot(new FileInfo(path).FullName);
				var driveInfo = DriveInfo.GetDrives().FirstOrDefault(d => string.Equals(d.Name, drive, StringComparison.InvariantCultureIgnoreCase));
				return driveInfo?.DriveType == DriveType.Network;
			}
			catch
			{
				return false;
			}
		}

		public static string GetRoot(string path)
		{
			try
			{
				return Path.GetPathRoot(new FileInfo(path).FullName);
			}
			catch
			{
				return null;
			}
		}
	}
}
