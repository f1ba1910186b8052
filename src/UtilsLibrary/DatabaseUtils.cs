using System;
using System.IO;
using FirebirdSql.Data.FirebirdClient;

namespace UtilsLibrary
{
	public class DatabaseUtils
	{
		/// <summary>
		/// Connection settings for the default database, db.fdb in the data folder, on the local
		/// server. The login comes from Firebird's own ISC_USER and ISC_PASSWORD.
		/// </summary>
		public static FbConnectionStringBuilder GetFbConnectionStringBuilder()
		{
			FbConnectionStringBuilder csb = new FbConnectionStringBuilder();
			csb.DataSource = "localhost";
			csb.Database = Path.Combine(PathUtils.GetDataPath(), "db.fdb");
			csb.UserID = Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA";
			csb.Password = Environment.GetEnvironmentVariable("ISC_PASSWORD") ?? "masterkey";
			return csb;
		}

		public static string GetFbConnString()
		{
			return GetFbConnectionStringBuilder().ConnectionString;
		}
	}
}
