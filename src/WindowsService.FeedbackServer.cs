/*
 * Runs as a Windows service with two schedules: the base class timer backs up the two configured
 * SQL Server databases, and a separate one-shot timer generates manifests each night. Each
 * callback reads the site configuration again from the registry-named file, so configuration edits
 * apply on the next run without a restart. After a run, OnTimerTick and the manifest handler each
 * compute the delay to their next run themselves. InitShared sets both delays before the base
 * class starts.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Timers;
using B3.CoreKit;
using B3.LiveHelpServerKit;
using B3.WindowsServiceKit;

namespace WindowsService.FeedbackServer
{
	public class FeedbackServerCustomWindowsService : CustomWindowsService
	{
		#region public functions

		public override string Title
		{
			get { return StaticTitle; }
		}

		/// <summary>
		/// Static so the installer below can report the same title without creating a service
		/// instance.
		/// </summary>
		public static string StaticTitle
		{
			get
			{
				return "TorbeTra Pulse Management Service";
			}
		}

		public override string RegistryRoot
		{
			get { return "Pulse"; }
		}

		#endregion // public functions

		#region private functions

		/// <summary>
		/// Delay in milliseconds to the next backup, set by SetInterval; zero means it has not been
		/// set yet.
		/// </summary>
		private double mInterval = 0;

		/// <summary>
		/// One-shot timer (AutoReset is false) that is restarted by hand after each manifest run.
		/// </summary>
		private Timer mManifestTimer;

		public override double Interval
		{
			get
			{
				// A zero value falls back to the base class default, which covers reads made
				// before SetInterval has run.
				if (mInterval != 0) { return mInterval; }
				return base.Interval;
			}
		}

		public FeedbackServerCustomWindowsService()
		{
			this.mManifestTimer = new Timer();
			this.mManifestTimer.AutoReset = false;
			this.mManifestTimer.Elapsed += new ElapsedEventHandler(mManifestTimer_Elapsed);
		}

		// The main entry point for the process
		static void Main()
		{
			FeedbackServerCustomWindowsService service = new FeedbackServerCustomWindowsService();
			service.StartUpShared();
		}

		protected override void Dispose(bool disposing)
		{
			// shut down our update threads
			if (disposing)
			{
				if (this.mManifestTimer != null)
					this.mManifestTimer.Dispose();
			}

			base.Dispose(disposing);
		}

		protected override void InitShared()
		{
			SetInterval();
			// False lets a manifest run happen tonight even if 23:50 is less than an hour away.
			SetManifestInterval(false);
			base.InitShared();
		}

		protected override void OnStart1(string[] args)
		{
			base.OnStart1(args);
		}

		protected override void OnStop1()
		{
			base.OnStop1();
			
			// Stopped after the base shutdown so a pending manifest run does not fire once the
			// service has stopped.
			if (this.mManifestTimer != null)
				this.mManifestTimer.Stop();
		}

		protected override void OnTimerTick(ElapsedEventArgs e)
		{
			// Get the DB configuration
			string configFile = Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null);
			FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(configFile, "/");

			// BackupDatabase catches and logs its own errors, so a failed first backup does not
			// block the second or the rescheduling.
			BackupDatabase(configuration.DatabaseName);
			BackupDatabase(configuration.PulseDatabaseName);

			SetInterval();
		}

		private static string EscapeIdentifier(string value)
		{
			// Doubles closing brackets so the name stays inside [ ] quoting, e.g. "a]b" becomes
			// "a]]b".
			return value == null ? null : value.Replace("]", "]]");
		}

		private static string EscapeLiteral(string value)
		{
			// Doubles single quotes for N'...' literals, e.g. "O'Neil" becomes "O''Neil".
			return value == null ? null : value.Replace("'", "''");
		}

		private void BackupDatabase(string databaseName)
		{
			// Get the DB configuration
			string configFile = Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null);
			FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(configFile, "/");

			try
			{
				// Defaults to C:\Databases when no backup location is configured.
				IUrl backupLoc = new Url(@"C:\Databases");
				if (!string.IsNullOrEmpty(configuration.BackupLocation))
				{
					backupLoc = new Url(configuration.BackupLocation);
				}
				if (!backupLoc.DoesDirectoryExist())
				{
					FileSystem.Shared.CreateDirectory(backupLoc);
				}

				// build the command
				IUrl databaseFile = backupLoc.AddFile(databaseName + ".bak");
				IUrl logFile = backupLoc.AddFile(databaseName + "Log.bak");
				StringBuilder tempCommand = new StringBuilder();
				// The full backup, log backup, USE and log shrink are joined into one batch and
				// sent in a single ExecuteNonQuery call.
				tempCommand.AppendFormat(@"BACKUP DATABASE [{0}] TO  DISK = N'{1}' WITH NOFORMAT, NOINIT,  NAME = N'{2}-Full Database Backup', SKIP, NOREWIND, NOUNLOAD,  STATS = 10",
					EscapeIdentifier(databaseName), EscapeLiteral(databaseFile.ToFileSystemPath()), EscapeLiteral(databaseName));
				tempCommand.AppendLine();
				tempCommand.AppendFormat(@"BACKUP LOG [{0}] TO  DISK = N'{1}' WITH NOFORMAT, NOINIT,  NAME = N'{2}-Transaction Log  Backup', SKIP, NOREWIND, NOUNLOAD,  STATS = 10",
					EscapeIdentifier(databaseName), EscapeLiteral(logFile.ToFileSystemPath()), EscapeLiteral(databaseName));
				tempCommand.AppendLine();
				tempCommand.AppendFormat(@"USE [{0}]", EscapeIdentifier(databaseName));
				tempCommand.AppendLine();
				// Assumes the log file's logical name is the database name followed by "_Log".
				tempCommand.AppendFormat(@"DBCC SHRINKFILE (N'{0}_Log' , 0, TRUNCATEONLY)", EscapeLiteral(databaseName));

				string command = tempCommand.ToString();

				SqlConnectionStringBuilder conn = new SqlConnectionStringBuilder();
				conn.DataSource = configuration.SQLServer;
				conn.InitialCatalog = configuration.DatabaseName; //MUST BE THE TARGET FOR THE QUERY!!!!!
				// Windows authentication is used only when no SQL user name is configured;
				// otherwise the stored user name and password are set.
				conn.IntegratedSecurity = configuration.SQLUsername == null;
				if (configuration.SQLUsername != null)
				{
					conn.UserID = configuration.SQLUsername;
					conn.Password = configuration.SQLPassword;
				}

				string connectionString = conn.ToString();

				using (var sqlConnection = new SqlConnection(connectionString))
				{
					sqlConnection.Open();
					using (var sqlCommand = new SqlCommand(command, sqlConnection))
					{
						sqlCommand.ExecuteNonQuery();
					}
				}
			}
			catch(Exception e)
			{
				// Every failure is logged rather than rethrown, so the timer keeps running.
				AddToEventLog("Service failed: " + e.Message);
			}
		}


		private void SetInterval()
		{
			// Get the DB configuration
			string configFile = Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null);
			FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(configFile, "/");

			// Only "DAILY" and "WEEKLY" are recognized, in any letter case; the default is daily
			// on Sunday at midnight.
			string type = Value.GetStringValue(configuration.BackupInterval, "Daily").ToUpperInvariant();
			string day = Value.GetStringValue(configuration.BackupIntervalDay, "Sunday");
			DateTime time = Value.GetDateTimeValue(configuration.BackupIntervalTime, DateTime.MinValue);
			DateTime now = DateTime.Now;
			if (time == DateTime.MinValue)
			{
				// Only the hour, minute and second of time are used later, so when none is
				// configured the run time is midnight.
				time = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
			}

			DateTime runTime = DateTime.MinValue;
			if (type == "DAILY")
			{
				runTime = new DateTime(now.Year, now.Month, now.Day, time.Hour, time.Minute, time.Second);
				// Example: at 14:00 with a 02:00 setting, the run is at 02:00 tomorrow, giving an
				// interval of 43,200,000 ms.
				if (runTime < now) { runTime = runTime.AddDays(1); }
			}
			else if (type == "WEEKLY")
			{
				// The day name is matched without regard to case; a name that is not a DayOfWeek
				// value makes Enum.Parse throw.
				DayOfWeek dayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), day, true);
				// Example: today Wednesday (3) and target Sunday (0) gives -3, which wraps to 4
				// days.
				int daysTillRun = (int)dayOfWeek - (int)now.DayOfWeek;
				//daysTillRun will be negative if runday comes before today this week
				if (daysTillRun < 0) { daysTillRun = daysTillRun + 7; }
				//set to today's run time, then add daysTillRun to that
				runTime = new DateTime(now.Year, now.Month, now.Day, time.Hour, time.Minute, time.Second);
				runTime = runTime.AddDays(daysTillRun);
				//all that is done to make sure runTime is not in the past
				if (runTime < now) { runTime = runTime.AddDays(7); }
			}

			TimeSpan diff = runTime.Subtract(now);

			this.mInterval = diff.TotalMilliseconds;
			// Also sets the base timer's interval, so the new delay applies to the next tick.
			Timer.Interval = mInterval;
		}

		private void SetManifestInterval(bool runNextDay)
		{
			try
			{
				DateTime now = DateTime.Now;
				// Manifests run at 23:50; after a run the next one is at least an hour away, so it
				// does not fire again the same night, nor skip a night when a run ends after midnight.
				DateTime runTime = new DateTime(now.Year, now.Month, now.Day, 23, 50, 0);
				// Example: a run ending at 23:51 gives now+1h = 00:51, which is later than
				// tonight's 23:50, so the next run moves to tomorrow.
				if (runTime < now.AddHours(runNextDay ? 1 : 0)) { runTime = runTime.AddDays(1); }

				TimeSpan diff = runTime.Subtract(now);
				this.mManifestTimer.Interval = diff.TotalMilliseconds;
			}
			catch (Exception e)
			{
				AddToEventLog("Manifest Timer Failed: " + e.Message);
			}
			finally
			{
				// Runs even when the calculation fails, so the timer restarts with its previous
				// interval and manifests are not lost for good.
				this.mManifestTimer.Start();
			}
		}

		private void mManifestTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				// Get the DB configuration
				string configFile = Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null);
				FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(configFile, "/");

				// run the queries
				LiveHelpServerController database = new LiveHelpServerController(configuration.SQLServer, configuration.DatabaseName, configuration.SQLUsername, configuration.SQLPassword, null);
				// Each key maps to the exceptions raised while creating that key's manifest; every
				// one is written to the event log.
				Dictionary<string, List<Exception>> results = database.GenerateManifests();
				if (results.Count > 0)
				{
					foreach (KeyValuePair<string, List<Exception>> r in results)
					{
						foreach (Exception exception in r.Value)
						{
							AddToEventLog(string.Format("Manifest Creation Failed for Key: {0} - {1}", r.Key, exception.Message));
						}
					}
				}
			}
			catch (Exception ex)
			{
				AddToEventLog("Manifest Creation Failed: " + ex.Message);
			}
			finally
			{
				// Reschedules in finally so one failed night does not stop later manifest runs.
				SetManifestInterval(true);
			}
		}

		#endregion // private functions
	}

	// This class is the installer for the service
	[System.ComponentModel.RunInstaller(true)]
	public  class FeedbackServerCustomWindowsServiceInstaller : CustomWindowsServiceInstaller
	{
		public override string Title
		{
			get
			{
				return FeedbackServerCustomWindowsService.StaticTitle;
			}
		}
	}
}
