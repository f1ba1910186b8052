/*
 * A console tool for maintaining a Firebird database. It takes its connection string and backup
 * path from UtilsLibrary, or from a database file named as the second argument, and then acts on
 * the first argument. The commands clear tables with SQL deletes, validate or mend the database
 * through Firebird services, restore from a backup file, or run a full mend, backup and restore
 * cycle. Every service sends its progress text to the console through service_ServiceOutput.
 */
using System;
using FirebirdSql.Data.Services;
using FirebirdSql.Data.FirebirdClient;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Data.Common;

namespace dbrepair
{
	class Program
	{

		
		/// <summary>
		/// Returns true only when at least one process named "hurricaneserver" is found, and prints
		/// a warning when it is. Any exception from the process query counts as not running.
		/// </summary>
		public static bool IsStoreServiceRunning()
		{
			try
			{
				if (Process.GetProcessesByName ("hurricaneserver").Length!=0)
				{
					Console.WriteLine("\r\n * The hurricane process must be shutdown before running this tool. * \r\n");
					return true;
				}
				return false;
			}
			catch
			{
				return false; // We are not on a locally store enabled machine. Could be remote.
			}
		}

		static void Main(string[] args)
		{
			string sConnString = UtilsLibrary.DatabaseUtils.GetFbConnString();
			string sBackupPath = Path.Combine(UtilsLibrary.PathUtils.GetDataPath(), "db.backup");
			bool bRunning = IsStoreServiceRunning();

			// If the second argument names an existing file, the connection points at that file
			// and the backup goes beside it. For example, C:\data\mail.fdb gives
			// C:\data\mail.backup. The result of the running-process check is also discarded.
			if(args.Length > 1 && File.Exists(args[1])) {
				FbConnectionStringBuilder csb = UtilsLibrary.DatabaseUtils.GetFbConnectionStringBuilder();
				csb.Database = args[1];
				sBackupPath = Path.ChangeExtension(args[1],".backup");
				sConnString = csb.ConnectionString;
				bRunning = false;
			}

			// Prints the usage text and exits when no command is given or the server process was
			// found.
			if(args.Length < 1 | true == bRunning)
			{
				Console.WriteLine("Usage: [-r] [-R] [-v]");
				Console.WriteLine("-r - Quick repair (marks bad items as unaccessable only)");
				Console.WriteLine("-R - Full repair, performs backup and restores to new db.");
				Console.WriteLine("-v - Validate only.");
				Console.WriteLine("-DA - Delete Alerts");
				Console.WriteLine("-DD - Delete DNS Cache");
				Console.WriteLine("-DS - Delete Stats");
				if(bRunning) {
					Console.WriteLine("The Hurricane MTA must be stopped before running this tool.");
				}
				return;
			}

			switch(args[0]) {
				case "-DD":
					using (FbConnection conn = new FbConnection(sConnString)) {
						conn.Open();

						FbCommand cmd = new FbCommand("delete from Domains", conn);
						// The timeout is 60*10 = 600 seconds, which is ten minutes.
						cmd.CommandTimeout = (60*10);
						cmd.ExecuteNonQuery();

						// Both tables are cleared on the same connection. If the first delete
						// throws, the second one never runs.
						cmd = new FbCommand("delete from ADomains", conn);
						cmd.CommandTimeout = (60*10);
						cmd.ExecuteNonQuery();
						
						Console.WriteLine("The DNS cache table has been cleared.");
					}
					break;
				case "-DA":
					using (FbConnection conn = new FbConnection(sConnString)) {
						conn.Open();

						FbCommand cmd = new FbCommand("delete from Alerts", conn);
						cmd.CommandTimeout = (60*10);
						cmd.ExecuteNonQuery();
						Console.WriteLine("The Alerts table has been cleared.");
					}
					break;
				case "-DS":
					Console.Write("Deleting stats.");
					ArrayList queryList = new ArrayList();
					// "WHERE 1=1" matches every row, so each statement empties its table.
					queryList.Add("DELETE FROM BOUNCES WHERE 1=1");
					queryList.Add("DELETE FROM FAILURES WHERE 1=1");
					queryList.Add("DELETE FROM INJECTED WHERE 1=1");
					queryList.Add("DELETE FROM PROCESSED WHERE 1=1");
					queryList.Add("DELETE FROM RECEIVED WHERE 1=1");
					queryList.Add("DELETE FROM TRACKING WHERE 1=1");

					using (FbConnection conn = new FbConnection(sConnString)) {
						conn.Open();

						// Runs the statements in list order and prints one dot per statement.
						foreach(string query in queryList) {
							using (FbCommand cmd = new FbCommand(query, conn)) {
								Console.Write(".");
								cmd.ExecuteNonQuery();
							}
						}
					}
					Console.WriteLine("\r\nComplete.");
					break;
				case "-b":
				{
					// Restores from an existing backup at sBackupPath without creating one.
					// FileInfo.Length throws if that file is missing.
					FileInfo fi = new FileInfo(sBackupPath);
					Console.WriteLine("Writing new database file.\r\n" );
					FbRestore rest = new FbRestore();
					rest.ConnectionString = sConnString;
					rest.ServiceOutput +=new EventHandler<ServiceOutputEventArgs>(service_ServiceOutput);
					rest.BackupFiles.Add(new FbBackupFile(sBackupPath, (int)fi.Length));
					// Create with Replace overwrites the database at the connection's path, and
					// uses 4096-byte pages.
					rest.Options = FbRestoreFlags.Create | FbRestoreFlags.Replace;
					rest.Verbose = true;
					rest.PageSize = 4096;
					rest.Execute();
					Console.WriteLine("Finished.");
					break;
				}
				case "-r":
					FbValidation validationSvc = new FbValidation();
					validationSvc.ConnectionString = sConnString;
					// MendDatabase with IgnoreChecksum repairs the database in place. Compare
					// "-v", which validates without mending.
					validationSvc.Options = FbValidationFlags.MendDatabase | FbValidationFlags.IgnoreChecksum;
					validationSvc.ServiceOutput +=new EventHandler<ServiceOutputEventArgs>(service_ServiceOutput);
					validationSvc.Execute();
					break;
				case "-v":
					FbValidation validationSvcV = new FbValidation();
					validationSvcV.ConnectionString = sConnString;
					validationSvcV.Options = FbValidationFlags.ValidateDatabase | FbValidationFlags.IgnoreChecksum | FbValidationFlags.Full;
					validationSvcV.ServiceOutput +=new EventHandler<ServiceOutputEventArgs>(service_ServiceOutput);
					validationSvcV.Execute();
					break;
				case "-R":
					// Counts the stages that finished: mend, backup, then restore.
					int iOperationCount = 0;
					try
					{
						Console.WriteLine("Preparing database for repair.\r\n" );
						FbValidation validationSvcR = new FbValidation();
						validationSvcR.ConnectionString = sConnString;
						validationSvcR.Options = FbValidationFlags.MendDatabase | FbValidationFlags.IgnoreChecksum | FbValidationFlags.Full;
						validationSvcR.ServiceOutput +=new EventHandler<ServiceOutputEventArgs>(service_ServiceOutput);
						// A mend failure is printed and then ignored, so the backup is still
						// attempted.
						try
						{
							validationSvcR.Execute();
						}
						catch( Exception ex)
						{
							Console.WriteLine(ex.Message);
						}

						iOperationCount++;

						Console.WriteLine("Backing up database.\r\n" );
						// Any old backup is deleted first, so the backup service writes a fresh
						// file.
						if(File.Exists(sBackupPath)) 
							File.Delete(sBackupPath);

						FbBackup backupSvc = new FbBackup();
						backupSvc.ConnectionString = sConnString;
						backupSvc.BackupFiles.Add(new FbBackupFile(sBackupPath, 2048));
						backupSvc.ServiceOutput += new EventHandler<ServiceOutputEventArgs>(service_ServiceOutput);
						backupSvc.Options = FbBackupFlags.IgnoreLimbo;
						Console.Write("Backing up..");
						backupSvc.Execute();
						// After Execute returns, this loop waits until the backup file can be
						// opened exclusively. It retries once a second for up to 2 hours 15
						// minutes. If time runs out, the loop ends and the restore goes ahead
						// anyway.
						DateTime dtBegin = DateTime.Now;
						TimeSpan tmOut = new TimeSpan(2,15,0);
						while ((DateTime.Now - dtBegin) < tmOut)
						{
							try
							{
								FileStream fs = new FileStream(sBackupPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
								fs.Close();
								break;
							}
							catch (IOException)
							{
								// Wait one.
								Console.Write(".");
								Thread.Sleep(1000);
							}
						}
						iOperationCount++;
						Console.WriteLine(" Backup Complete.");
						FileInfo fi = new FileInfo(sBackupPath);
						Console.WriteLine("Writing new database file.\r\n" );
						FbRestore rest = new FbRestore();
						rest.ConnectionString = sConnString;
						rest.ServiceOutput +=new EventHandler<ServiceOutputEventArgs>(service_ServiceOutput);
						// The backup file entry is sized from the length of the file just written.
						rest.BackupFiles.Add(new FbBackupFile(sBackupPath, (int)fi.Length));
						rest.Options = FbRestoreFlags.Create | FbRestoreFlags.Replace;
						rest.Verbose = true;
						rest.PageSize = 4096;
						rest.Execute();
						iOperationCount++;
						// The backup file is removed only after a successful restore. If any stage
						// throws, the file stays in place, and "-b" can restore from it.
						if(File.Exists(sBackupPath)) 
							File.Delete(sBackupPath);
						Console.WriteLine("Finished.");
					}
					catch(Exception ex )
					{
						// Prints the exception and then each inner exception in turn. Main still
						// returns normally afterwards.
						Console.WriteLine(ex.ToString());
						Exception innerex = ex.InnerException;
						while(null != innerex) 
						{
							Console.WriteLine(innerex.ToString());
							innerex = innerex.InnerException;
						}

					}

					break;
				default:
					Console.WriteLine("Invalid command.");
					break;
				
			}
		}

		/// <summary>
		/// One handler is shared by every service, and it writes each output message on its own
		/// line.
		/// </summary>
		static void service_ServiceOutput(object sender, ServiceOutputEventArgs e)
		{
			Console.WriteLine(e.Message);
		}

	}
}
