using System;
using System.IO;

namespace UtilsLibrary
{
	public class PathUtils
	{
		/// <summary>
		/// The mail server's data folder: DBREPAIR_DATA when set, else "Data" under the program's
		/// own folder.
		/// </summary>
		public static string GetDataPath()
		{
			string sPath = Environment.GetEnvironmentVariable("DBREPAIR_DATA");
			if(string.IsNullOrEmpty(sPath)) {
				sPath = Path.Combine(AppContext.BaseDirectory, "Data");
			}
			return sPath;
		}
	}
}
