using System;
using System.IO;

namespace claedge.Export.KnownFolders
{
	public enum KnownFolder
	{
		Downloads
	}

	public static class KnownFolders
	{
		/// <summary>
		/// The folder under the user's profile, created when it is missing.
		/// </summary>
		public static string GetPath(KnownFolder knownFolder)
		{
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), knownFolder.ToString());
			Directory.CreateDirectory(path);
			return path;
		}
	}
}
