/*
 * Loads database and backup settings from a site's config file, and runs stored SQL queries on SQL
 * Server. The configuration class reads the file's appSettings once, when it is built. The
 * controller turns server, database and credentials into a connection string. GenerateManifests
 * then runs each [Manifests] row's query on one open connection, recording failures by key instead
 * of stopping.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace B3.LiveHelpServerKit
{
	// The appSettings of the site's config file; an absent key reads as null.
	public class FeedbackServerWebSiteConfiguration
	{
		private KeyValueConfigurationCollection mSettings;

		public FeedbackServerWebSiteConfiguration(string configFile, string virtualPath)
		{
			ExeConfigurationFileMap map = new ExeConfigurationFileMap();
			map.ExeConfigFilename = configFile;
			// The file is opened as an exe configuration at exactly configFile, and its settings
			// are captured here, so later edits to the file are not seen by this instance.
			this.mSettings = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;
		}

		private string GetSetting(string key)
		{
			KeyValueConfigurationElement setting = this.mSettings[key];
			return setting == null ? null : setting.Value;
		}

		public string DatabaseName { get { return GetSetting("DatabaseName"); } }
		public string PulseDatabaseName { get { return GetSetting("PulseDatabaseName"); } }
		public string SQLServer { get { return GetSetting("SQLServer"); } }
		public string SQLUsername { get { return GetSetting("SQLUsername"); } }
		public string SQLPassword { get { return GetSetting("SQLPassword"); } }
		public string BackupLocation { get { return GetSetting("BackupLocation"); } }
		public string BackupInterval { get { return GetSetting("BackupInterval"); } }
		public string BackupIntervalDay { get { return GetSetting("BackupIntervalDay"); } }
		public string BackupIntervalTime { get { return GetSetting("BackupIntervalTime"); } }
	}

	public class LiveHelpServerController
	{
		private string mConnectionString;

		public LiveHelpServerController(string sqlServer, string databaseName, string sqlUsername, string sqlPassword, object context)
		{
			SqlConnectionStringBuilder conn = new SqlConnectionStringBuilder();
			conn.DataSource = sqlServer;
			conn.InitialCatalog = databaseName;
			// A null username selects Windows integrated authentication and leaves UserID and
			// Password unset; any non-null username, even an empty one, uses a SQL login with
			// sqlPassword.
			conn.IntegratedSecurity = sqlUsername == null;
			if (sqlUsername != null)
			{
				conn.UserID = sqlUsername;
				conn.Password = sqlPassword;
			}
			this.mConnectionString = conn.ToString();
		}

		// The exceptions thrown by the query of each [Manifests] row, by its key.
		public Dictionary<string, List<Exception>> GenerateManifests()
		{
			Dictionary<string, List<Exception>> results = new Dictionary<string, List<Exception>>();
			using (SqlConnection connection = new SqlConnection(this.mConnectionString))
			{
				connection.Open();
				DataTable manifests = new DataTable();
				// Fill reads every row and closes its reader before the loop, so each query can
				// run on the same connection while no reader is open on it.
				new SqlDataAdapter("SELECT [Key], [Query] FROM [Manifests]", connection).Fill(manifests);
				foreach (DataRow manifest in manifests.Rows)
				{
					try
					{
						// The query's result is discarded; a NULL Query cell fails the string cast
						// inside the try, so it is recorded like a failing query.
						new SqlCommand((string)manifest["Query"], connection).ExecuteNonQuery();
					}
					catch (Exception e)
					{
						// A later failure for the same key replaces the earlier list, so each list
						// holds exactly one exception.
						results[(string)manifest["Key"]] = new List<Exception> { e };
					}
				}
			}
			// An empty dictionary means every query succeeded or the table was empty; a failure to
			// connect or to read [Manifests] throws out of the method instead.
			return results;
		}
	}
}
