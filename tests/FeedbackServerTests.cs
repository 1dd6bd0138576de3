/*
 * xUnit tests that build FeedbackServerCustomWindowsService through its public constructor and
 * call its non-public methods by reflection. Each test gets a fresh temp folder holding its event
 * log, config file and database files. Configure writes a config file and stores its path in the
 * registry. StartSqlServer launches a local SQL endpoint from a Python script and learns its port.
 * Parallel runs are off because the tests share environment variables and one registry key.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsService.FeedbackServer.Tests
{
	// Through the service as its Main builds it; each test keeps its event log and data in a folder.
	public class FeedbackServerTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
		/// </summary>
		private string mFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		private Process mSqlServer;
		private int mPort;

		public FeedbackServerTests()
		{
			// These variables redirect Mono's registry and event log and must be set before either
			// is touched; the registry folder is shared by all tests, while the event log lives in
			// each test's folder.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + this.mFolder);
			Directory.CreateDirectory(this.mFolder);
		}

		public void Dispose()
		{
			if (this.mSqlServer != null)
				this.mSqlServer.Kill();
			// Deletes recursively, taking the event log, backups and database files with it.
			Directory.Delete(this.mFolder, true);
		}

		[Fact]
		public void ScheduleRunsAtTheNextBackupTime()
		{
			// Daily runs two and 23 hours ahead; weekly runs cover each day offset from 0 to 6
			// plus an hour, and the largest gap, an hour short of a full week.
			AssertSchedule("Daily", TimeSpan.FromHours(2));
			AssertSchedule("Daily", TimeSpan.FromHours(23));
			for (int days = 0; days < 7; days++)
				AssertSchedule("Weekly", TimeSpan.FromDays(days) + TimeSpan.FromHours(1));
			AssertSchedule("Weekly", TimeSpan.FromDays(7) - TimeSpan.FromHours(1));
		}

		[Fact]
		public void InstallerInstallsTheServiceUnderItsTitle()
		{
			ServiceInstaller installer = new FeedbackServerCustomWindowsServiceInstaller().Installers.OfType<ServiceInstaller>().Single();
			Assert.Equal(FeedbackServerCustomWindowsService.StaticTitle, installer.ServiceName);
			Assert.Equal(ServiceStartMode.Automatic, installer.StartType);
		}

		[Fact]
		public void BackupWritesBothDatabasesAndLogsTheOneThatFails()
		{
			// Only Feedback exists, so the Pulse backup fails while the Feedback one still goes
			// ahead.
			StartSqlServer("CREATE DATABASE [Feedback]");
			string backups = Path.Combine(this.mFolder, "backups");
			Call("OnTimerTick", Configure(";BackupLocation=" + backups), (object)null);
			AssertLogged("Service failed: Database 'Pulse' does not exist");
			// The Feedback backup alone must leave two files, even though the Pulse backup failed.
			Assert.Equal(2, Directory.GetFiles(backups).Length);
			Sql("CREATE DATABASE [Pulse]");
			Call("OnTimerTick", Configure(";BackupLocation=" + backups), (object)null);
			Assert.Equal(new[] { "Feedback.bak", "FeedbackLog.bak", "Pulse.bak", "PulseLog.bak" }, Directory.GetFiles(backups).Select(Path.GetFileName).OrderBy(name => name));
		}

		[Fact]
		public void ManifestsRunEachQueryAndLogTheOnesThatFail()
		{
			StartSqlServer("CREATE DATABASE [Feedback]");
			Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Manifests.sql")));
			Sql("CREATE TABLE [Runs] ([Key] NVARCHAR(100))");
			Sql("INSERT INTO [Manifests] VALUES (@p0, @p1)", "broken", "SELECT * FROM [Missing]");
			Sql("INSERT INTO [Manifests] VALUES (@p0, @p1)", "daily", "INSERT INTO [Runs] VALUES ('daily')");
			// The two nulls stand for the Elapsed handler's sender and event arguments.
			Call("mManifestTimer_Elapsed", Configure(""), null, null);
			Assert.Equal("daily", Sql("SELECT [Key] FROM [Runs]"));
			// Only the prefix is matched because the rest of the message carries the exception
			// text.
			AssertLogged("Manifest Creation Failed for Key: broken - ");
		}

		private void AssertSchedule(string type, TimeSpan ahead)
		{
			DateTime before = DateTime.Now;
			// Drops sub-second ticks because HH:mm:ss keeps whole seconds: at 10:15:42.700 with
			// two hours ahead, runTime is 12:15:42.000.
			DateTime runTime = before.AddTicks(-(before.Ticks % TimeSpan.TicksPerSecond)) + ahead;
			FeedbackServerCustomWindowsService service = Configure(";BackupInterval=" + type + ";BackupIntervalDay=" + runTime.DayOfWeek + ";BackupIntervalTime=" + runTime.ToString("HH:mm:ss"));
			Call("InitShared", service);
			// The interval must lie between the time left measured after InitShared and the time
			// left measured from before, so slow setup can't fail the check.
			Assert.InRange(service.Interval, (runTime - DateTime.Now).TotalMilliseconds, (runTime - before).TotalMilliseconds);
			service.Dispose();
		}

		// Writes the site's config file, a later setting replacing an earlier one, points the
		// registry at it and builds the service.
		private FeedbackServerCustomWindowsService Configure(string settings)
		{
			string configFile = Path.Combine(this.mFolder, "Web.config");
			// mPort is still 0 in tests that start no server.
			settings = "DatabaseName=Feedback;PulseDatabaseName=Pulse;SQLServer=127.0.0.1," + this.mPort + ";SQLUsername=sa;SQLPassword=pulse" + settings;
			// Each "key=value" becomes an add element, so "BackupInterval=Daily" gives <add
			// key='BackupInterval' value='Daily' />; the leading defaults keep the split free of
			// empty pieces.
			File.WriteAllText(configFile, "<configuration><appSettings>" + string.Concat(settings.Split(';').Select(setting => "<add key='" + setting.Replace("=", "' value='") + "' />")) + "</appSettings></configuration>");
			// Stores the config file's path under the key that Registry.TorbeTraSharedLocalMachine
			// reads.
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TorbeTra\Shared"))
				key.SetValue("PulseServerWebSite", configFile);
			return new FeedbackServerCustomWindowsService();
		}

		private void StartSqlServer(string setup)
		{
			ProcessStartInfo start = new ProcessStartInfo("python3", "sqlserver.py 0 \"" + this.mFolder + "\"");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			this.mSqlServer = Process.Start(start);
			// Blocks until the script prints its first line, which is parsed as the port to
			// connect to.
			this.mPort = int.Parse(this.mSqlServer.StandardOutput.ReadLine());
			Sql(setup);
		}

		// In the main database once it exists; values go in as @p0, @p1...
		private string Sql(string command, params string[] values)
		{
			// The main database's file in the folder is taken as the sign that it exists; until
			// then the connection opens with no initial catalog.
			string database = File.Exists(Path.Combine(this.mFolder, "Feedback.db")) ? "Feedback" : "";
			using (SqlConnection connection = new SqlConnection(string.Format("Data Source=127.0.0.1,{0};User ID=sa;Password=pulse;Initial Catalog={1}", this.mPort, database)))
			using (SqlCommand sqlCommand = new SqlCommand(command, connection))
			{
				connection.Open();
				for (int i = 0; i < values.Length; i++)
					sqlCommand.Parameters.AddWithValue("@p" + i, values[i]);
				// ExecuteScalar gives the first column of the first row or null, which
				// Convert.ToString turns into an empty string.
				return Convert.ToString(sqlCommand.ExecuteScalar());
			}
		}

		private static void Call(string method, FeedbackServerCustomWindowsService service, params object[] args)
		{
			// Only non-public instance methods are found; an exception thrown inside the method
			// arrives wrapped in a TargetInvocationException.
			typeof(FeedbackServerCustomWindowsService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
		}

		private static void AssertLogged(string start)
		{
			// Reads the Application log, which MONO_EVENTLOG_TYPE has placed in this test's
			// folder.
			Assert.Contains(new EventLog("Application").Entries.Cast<EventLogEntry>(), entry => entry.Message.StartsWith(start));
		}
	}
}
