/*
 * End-to-end tests that start the built dbrepair.dll through dotnet, pointing it at a per-test
 * temporary folder, and check its printed output, exit code and the row counts it leaves behind.
 * Each test first builds databases with MakeDatabase, which loads schema.sql and puts two rows in
 * every table in Tables, so a count of 2 means untouched and 0 means cleared. Count and the
 * program reach the same files through ConnString and DBREPAIR_DATA, and Dispose removes the
 * folder afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Xunit;

namespace dbrepair.Tests
{
	/// <summary>
	/// Runs the built program as users do, against the local Firebird server, on databases made in
	/// a fresh data folder. One class, so the tests never run side by side.
	/// </summary>
	public class DbRepairTests : IDisposable
	{
		static readonly string[] Tables = { "Domains", "ADomains", "Alerts", "BOUNCES", "FAILURES", "INJECTED", "PROCESSED", "RECEIVED", "TRACKING" };
		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own empty folder,
		/// created here and deleted in Dispose.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory("dbrepair").FullName;

		public DbRepairTests()
		{
			// The server opens and writes the files as user firebird.
			File.SetUnixFileMode(dir, (UnixFileMode)0x1FF);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		string ConnString(string name)
		{
			// Starts from the program's own settings to share its server and login, then swaps in
			// a file under this test's folder.
			FbConnectionStringBuilder csb = UtilsLibrary.DatabaseUtils.GetFbConnectionStringBuilder();
			csb.Database = Path.Combine(dir, name);
			// With pooling off, closing a connection releases the database file before the program
			// opens it or Dispose deletes the folder.
			csb.Pooling = false;
			return csb.ConnectionString;
		}

		/// <summary>Makes the database from stubs/schema.sql with two rows in each table.</summary>
		string MakeDatabase(string name = "db.fdb")
		{
			FbConnection.CreateDatabase(ConnString(name));
			using (FbConnection conn = new FbConnection(ConnString(name))) {
				conn.Open();
				// Statements are split on semicolons, and blank pieces, such as the text after the
				// last one, are skipped.
				foreach(string stmt in File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")).Split(';')) {
					if(stmt.Trim().Length > 0)
						new FbCommand(stmt, conn).ExecuteNonQuery();
				}
				foreach(string table in Tables) {
					for(int i = 1; i <= 2; i++) {
						// Each table takes one value per row, and the values 1 and 2 give the two
						// rows the tests count against.
						FbCommand cmd = new FbCommand("insert into " + table + " values (@v)", conn);
						cmd.Parameters.AddWithValue("@v", i);
						cmd.ExecuteNonQuery();
					}
				}
			}
			return Path.Combine(dir, name);
		}

		long Count(string table, string name = "db.fdb")
		{
			using (FbConnection conn = new FbConnection(ConnString(name))) {
				conn.Open();
				return Convert.ToInt64(new FbCommand("select count(*) from " + table, conn).ExecuteScalar());
			}
		}

		/// <summary>Runs the program with DBREPAIR_DATA set to this test's folder.</summary>
		(int code, string output) Run(params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dbrepair.dll"));
			foreach(string arg in args)
				psi.ArgumentList.Add(arg);
			psi.Environment["DBREPAIR_DATA"] = dir;
			using (Process p = Process.Start(psi)) {
				// Standard error is drained in the background while standard output is read, so
				// neither pipe can fill and stall the child; both end up in one string for the
				// assertions.
				var err = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd() + err.Result;
				p.WaitForExit();
				return (p.ExitCode, output);
			}
		}

		[Fact]
		public void NoArgumentPrintsUsage()
		{
			var (code, output) = Run();
			Assert.Equal(0, code);
			foreach(string line in new[] { "-r - ", "-R - ", "-v - ", "-DA - ", "-DD - ", "-DS - " })
				Assert.Contains(line, output);
		}

		[Fact]
		public void RunningMailServerBlocksDefaultDatabaseOnly()
		{
			MakeDatabase();
			string other = MakeDatabase("other.fdb");
			// A copy of sleep under this name runs for up to 60 seconds. While it runs, -DA on the
			// default database prints usage and the stop message and keeps its rows, but an
			// explicit path still works.
			string fake = Path.Combine(dir, "hurricaneserver");
			File.Copy("/bin/sleep", fake);
			using (Process server = Process.Start(fake, "60")) {
				try {
					string output = Run("-DA").output;
					Assert.Contains("Usage:", output);
					Assert.Contains("must be stopped", output);
					Assert.Equal(2, Count("Alerts"));

					Assert.Contains("The Alerts table has been cleared.", Run("-DA", other).output);
					Assert.Equal(0, Count("Alerts", "other.fdb"));
				}
				finally {
					// Killed in finally so the sleeping process does not outlive a failed
					// assertion.
					server.Kill();
				}
			}
		}

		[Fact]
		public void DeleteDnsCacheClearsDomainsOnly()
		{
			MakeDatabase();
			Assert.Contains("The DNS cache table has been cleared.", Run("-DD").output);
			Assert.Equal(0, Count("Domains"));
			Assert.Equal(0, Count("ADomains"));
			Assert.Equal(2, Count("Alerts"));
		}

		[Fact]
		public void DeleteAlertsClearsAlerts()
		{
			MakeDatabase();
			Assert.Contains("The Alerts table has been cleared.", Run("-DA").output);
			Assert.Equal(0, Count("Alerts"));
		}

		[Fact]
		public void DeleteStatsClearsSixStatsTables()
		{
			MakeDatabase();
			Assert.Contains("Complete.", Run("-DS").output);
			foreach(string table in new[] { "BOUNCES", "FAILURES", "INJECTED", "PROCESSED", "RECEIVED", "TRACKING" })
				Assert.Equal(0, Count(table));
			Assert.Equal(2, Count("Domains"));
		}

		[Fact]
		public void ValidateFindsAndQuickRepairMendsDamagedPage()
		{
			string db = MakeDatabase();
			Assert.Equal(0, Run("-v").code);

			// Point the first record of a user table's data page far past the page's end.
			byte[] data = File.ReadAllBytes(db);
			// The page size comes from the file header. The loop then walks the file page by page
			// until the first byte and the 16-bit fields at offsets 20 and 22 pass these checks.
			int pageSize = BitConverter.ToUInt16(data, 16);
			int page = 0;
			while(!(data[page] == 5 && BitConverter.ToUInt16(data, page + 20) >= 128 && BitConverter.ToUInt16(data, page + 22) >= 1))
				page += pageSize;
			// 9000 goes in as a 16-bit value at offset 24 of the chosen page before the whole file
			// is written back.
			BitConverter.GetBytes((ushort)9000).CopyTo(data, page + 24);
			File.WriteAllBytes(db, data);

			string output = Run("-v").output;
			Assert.Contains("Summary of validation errors", output);
			Assert.Contains("data page errors", output);
			// Quick repair, then a fresh validation must no longer report data page errors.
			Run("-r");
			Assert.DoesNotContain("data page errors", Run("-v").output);
		}

		[Fact]
		public void FullRepairKeepsRowsAndRemovesBackup()
		{
			string db = MakeDatabase("named.fdb");
			Assert.Contains("Finished.", Run("-R", db).output);
			foreach(string table in Tables)
				Assert.Equal(2, Count(table, "named.fdb"));
			// Full repair must leave no named.backup beside the database.
			Assert.False(File.Exists(Path.Combine(dir, "named.backup")));
		}

		[Fact]
		public void RestoreFromBackupBringsRowsBack()
		{
			string db = MakeDatabase("named.fdb");
			string backup = Path.Combine(dir, "named.backup");
			// The backup is taken through the Firebird service API before Alerts is emptied, so
			// restoring with -b must bring both rows back.
			FbBackup backupSvc = new FbBackup();
			backupSvc.ConnectionString = ConnString("named.fdb");
			backupSvc.BackupFiles.Add(new FbBackupFile(backup));
			backupSvc.Execute();
			using (FbConnection conn = new FbConnection(ConnString("named.fdb"))) {
				conn.Open();
				new FbCommand("delete from Alerts", conn).ExecuteNonQuery();
			}

			Assert.Contains("Finished.", Run("-b", db).output);
			Assert.Equal(2, Count("Alerts", "named.fdb"));

			// Without the backup file, -b reports FileNotFoundException and leaves the existing
			// database's rows in place.
			File.Delete(backup);
			Assert.Contains("FileNotFoundException", Run("-b", db).output);
			Assert.Equal(2, Count("Alerts", "named.fdb"));
		}

		[Fact]
		public void UnknownCommandIsRejected()
		{
			Assert.Contains("Invalid command.", Run("-x").output);
		}
	}
}
