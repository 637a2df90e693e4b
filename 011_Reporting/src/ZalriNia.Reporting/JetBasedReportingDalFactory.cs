/*
 * Opens the Jet reporting database through NHibernate and watches how large the file grows. On
 * first use, InitializeSessionFactory checks size and schema of an existing file, lets
 * JetReportingConfigurator create a missing one, then builds the session factory that Open hands
 * out together with a fresh connection. Every thousandth Open call checks the size again. Past the
 * larger threshold the file is renamed aside and a new empty one is created in its place. Static
 * flags shared by all instances keep the same size notification from being mailed twice.
 */
using System;
using System.Data;
using OleDbConnection = NHibernate.JetDriver.JetDbConnection; // Mono implements no OLE DB: Jet is reached through the Jet driver
using OleDbConnectionStringBuilder = NHibernate.JetDriver.JetConnectionStringBuilder;
using System.IO;
using FluentNHibernate.Cfg.Db;
using MEC.ConfigurationServices;
using MEC.NotificationServices;
using ZalriNia.Logger;
using NHibernate;
using NHibernate.JetDriver;

namespace ZalriNia.Reporting
{
	// ReSharper disable once InconsistentNaming
	internal class JetBasedReportingDalFactory : IReportingDataAccessLayerFactory, IDisposable
	{
		/// <summary>
		/// Both thresholds use the unit that CSchemaChecker.GetReportingDBSize returns; 1740.8 is
		/// 1.7 × 1024.
		/// </summary>
		private const double ONE_GB = 1024d;
		private const double ONE_POINT_SEVEN_GB = 1740.80d;

		private static readonly ILoggerEx _log = LogManager.GetLogger("ReportWriter");

		private ISessionFactory _sessionFactory;

		private string _connectionString;
		private object _lock = new object();

		/// <summary>
		/// This is static, so Open calls on every instance advance the same count toward the next
		/// size check.
		/// </summary>
		private static int _counter = 0;

		/// <summary>
		/// These are static and are set only by SendNotification after a successful submit; each
		/// send clears the other flag.
		/// </summary>
		private static bool _b1GbNotifySent = false;
		private static bool _b1point7GbNotifySent = false;

		/// <summary>
		/// Set by MoveDB to the renamed file so the 1.7 notification can name where the old data
		/// went.
		/// </summary>
		private string _oldDbPath;

		public string Filename { get; set; }

		/// <summary>
		/// The size check runs before the schema check, so an oversized file may be moved first.
		/// Validate then creates a database if no file is left at Filename.
		/// </summary>
		protected void InitializeSessionFactory(bool skipDbCheck = false)
		{
			//Logger class
			_log.Info("=============================================================================");
			_log.Info("------ Initializing Logging for ZalriNia.Reporting (Using Access) -----");
			_log.Info("=============================================================================");

			var connStr = new OleDbConnectionStringBuilder();
			connStr.DataSource = Filename;
			connStr.Provider = "Microsoft.Jet.OLEDB.4.0";
			_connectionString = connStr.ToString();


			if (File.Exists(Filename))
			{
				CheckDBSize();

				if (CheckDBSchema())
				{
					_log.Info("Microsoft Access Database Schema is valid!");
				}
				else
				{
					_log.Error("Microsoft Access Database Schema IS NOT VALID");
					// A failed schema check aborts initialization, and no session factory is
					// built.
					throw new ReportingSchemaDoesNotMatchException("Microsoft Access Database Schema IS NOT VALID");
				}
			}//if

			// at this point we are sure that Schema is Up to date.
			var configurator = new JetReportingConfigurator();
			configurator.Validate(_sessionFactory, InternalReportingDalData.Configuration, connStr);

			// The factory is built from the shared InternalReportingDalData.Configuration with
			// this file's connection string.
			var configuration = JetDriverConfiguration.Standard.ConnectionString(connStr.ToString());
			_sessionFactory = InternalReportingDalData.Configuration.Database(configuration).BuildSessionFactory();
		}

		/// <summary>
		/// Reads the "Columns" schema collection. If the connection cannot be opened or read, dt
		/// stays null, and that null is what CSchemaChecker.CheckSchema receives.
		/// </summary>
		private bool CheckDBSchema()
		{
			DataView dt = null;

			// Create a connection to the jet database
			var connection = new OleDbConnection(_connectionString);
			try
			{
				// Open the database
				connection.Open();

				// Get the structure of the table
				dt = new DataView(connection.GetSchema("Columns"));
			}
			catch (Exception ex)
			{
				_log.Error("Error Occured - Source: [{0}]", ex.Source);
				_log.Error("Error Occured - Error Message: [{0}]", ex.Message);
				_log.Error("Error Occured - Stack Trace: [{0}]", ex.StackTrace);
			}
			finally
			{
				// Check the connection state and close the connection
				// if it is still open.
				if (connection != null && connection.State == ConnectionState.Open)
				{
					connection.Close();
				}
			}

			return CSchemaChecker.CheckSchema(dt);

		}//CheckDBSchema


		#region IReportingDalFactory Members

		public void InitializeBackend()
		{
			InitializeSessionFactory();
		}

		public IReportingDataAccessLayer Open(bool stateless = false)
		{
			// The size is checked on the 1000th call, then the count resets; calls 1 to 999 skip
			// the check.
			if ((++_counter) == 1000)
			{
				CheckDBSize();
				_counter = 0;
			}

			if (_sessionFactory == null)
			{
				InitializeSessionFactory();
			}

			// Each caller gets its own open connection alongside the shared session factory.
			var conn = new JetDbConnection(_connectionString);
			conn.Open();

			return new ReportingDataAccessLayer(_sessionFactory, conn);
		}

		/// <summary>
		/// Example: a size of 1100 picks OneGbNotification and mails only if that flag is unset. A
		/// size of 1800 tries MoveDB and mails only if the move succeeded and the 1.7 flag is
		/// unset.
		/// </summary>
		private void CheckDBSize()
		{
			_log.Info(">> CheckDBSize()");

			double dbSize = CSchemaChecker.GetReportingDBSize(Filename);

			eNotificationType notificationType = eNotificationType.NoNotification;
			bool movedDB = false;

			if (dbSize > ONE_POINT_SEVEN_GB)
			{
				notificationType = eNotificationType.OnePointSevenGbNotification;
				_log.Info("Reports MDB > 1.7GB");
				movedDB = MoveDB();
			}
			else if (dbSize > ONE_GB)
			{
				notificationType = eNotificationType.OneGbNotification;
				_log.Info("Reports MDB > 1GB");
			}

			if (notificationType == eNotificationType.NoNotification)
			{
				_log.Info("No need to send notification or move db");
			}
			else
			{
				// Because each send clears the opposite flag, a new database that grows past the 1
				// GB mark after a move triggers a fresh 1 GB notice.
				if ((notificationType == eNotificationType.OneGbNotification && _b1GbNotifySent == false) ||
				    (notificationType == eNotificationType.OnePointSevenGbNotification && _b1point7GbNotifySent == false &&
				     movedDB == true))
				{
					SendNotification(notificationType);
				}
			}

			_log.Info("<< CheckDBSize()");
		}

		private void SendNotification(eNotificationType notificationType)
		{
			_log.Info("SendNotification: Sending Notification [{0}] for Report MDB...", notificationType);

			// Any failure here is logged and swallowed, so CheckDBSize carries on. The flags stay
			// unchanged, so the next check retries the send.
			try
			{
				NotificationObject notificationObject;

				//tag replacement
				var hs = new System.Collections.Hashtable();
				hs.Add("[PRODUCTNAME]", GetShortProductName());

				if (notificationType == eNotificationType.OneGbNotification)
				{
					notificationObject = new NotificationObject(LANDETRO.Common.Win.Localization.LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "ReportsMdbOver1Gb");
					hs.Add("[DETAILS]", Filename);
				}
				else
				{
					notificationObject = new NotificationObject(LANDETRO.Common.Win.Localization.LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "ReportsMdbOver1.7Gb");
					hs.Add("[DETAILS]", _oldDbPath);
				} //if

				var Envelope = new MessageEnvelope();
				// The administrator address is used as both sender and sole recipient.
				Envelope.Sender = GetAdministratorEmail();
				Envelope.AddRecipient(Envelope.Sender);

				notificationObject.ResolveTemplates(hs);
				notificationObject.Submit(Envelope);

				if (notificationType == eNotificationType.OneGbNotification)
				{
					_b1GbNotifySent = true;
					_b1point7GbNotifySent = false;
				}
				else
				{
					_b1GbNotifySent = false;
					_b1point7GbNotifySent = true;
				}

			}
			catch (Exception ex)
			{
				_log.Error("Error Occured - Source: [{0}]", ex.Source);
				_log.Error("Error Occured - Error Message: [{0}]", ex.Message);
				_log.Error("Error Occured - Stack Trace: [{0}]", ex.StackTrace);
				_log.Error("Error Occured - Full: [{0}]", ex);
			}

			_log.Info("SendNotification: Sending Notification [{0}] for Report MDB...ok", notificationType);
		}

		/// <summary>
		/// Reads MANAGEREMAIL from the general rule via the remoting configuration service. Errors
		/// are logged and rethrown, and SendNotification's catch absorbs them.
		/// </summary>
		private string GetAdministratorEmail()
		{
			string managerEmail = "";

			try
			{
				_log.Info("Retrieving administrator's email address...");

				var r = new MEC.RemotingActivator();
				var cs = (ConfigurationService) r.GetObject(typeof(ConfigurationService));

				var rule = cs.Read("Rule://general/<General>");
				managerEmail = rule.GetValue("MANAGEREMAIL").ToString();

				_log.Info("Administrator's email address [" + managerEmail + "]");

				rule.Close();
				cs.UnInit();

				_log.Info("Retrieving administrator's email address...ok");
			}
			catch (Exception ex)
			{
				_log.Info("Error: Failed to retrieve administrator's email address: " + ex);
				throw ex;
			}

			return managerEmail;
		}

		private string GetShortProductName()
		{
			_log.Info("GetShortProductName: Getting product name...");

			// The ini file is looked up in the process working directory, not beside the assembly.
			var strPath = Directory.GetCurrentDirectory();

			var regIniPath = Path.Combine(strPath, "registrykey.ini");

			_log.Info("GetShortProductName: RegistryKey.ini Path [" + regIniPath + "]");

			var iniFile = new LANDETRORegistry(regIniPath);

			string productName = iniFile.GetStringVal("StandardSchema\\CSEC\\ProductName\\", "Short");

			_log.Info("GetShortProductName: Short product name [" + productName + "]");
			_log.Info("GetShortProductName: Getting product name...ok");

			return productName;
		}//GetShortProductName

		/// <summary>
		/// Renames the database file in place and recreates an empty one from the template at the
		/// original path. Returns true only when the rename succeeded.
		/// </summary>
		private bool MoveDB()
		{
			_log.Info(">> MoveDB");

			bool moveSuccessful = false;

			var connStr = new OleDbConnectionStringBuilder(_connectionString);
			var sourceDBFullPath = connStr.DataSource;

			_log.Info("Current DB Path: [{0}]", sourceDBFullPath);

			String destDBFullPath;

			// Holding the instance lock means two moves on this instance cannot rename the same
			// file at once.
			lock (_lock)
			{

				destDBFullPath = "";

				if (File.Exists(sourceDBFullPath))
				{
					try
					{
						// The name comes from the current short date and time with slashes, colons
						// and spaces removed, plus "_reports.mdb". It is placed in the source
						// file's directory.
						destDBFullPath = DateTime.Now.ToShortDateString() + " " +
						               DateTime.Now.ToShortTimeString() + "_reports.mdb";

						destDBFullPath = destDBFullPath.Replace("/", "");
						destDBFullPath = destDBFullPath.Replace(":", "");
						destDBFullPath = destDBFullPath.Replace(" ", "");

						destDBFullPath = sourceDBFullPath.Substring(0, sourceDBFullPath.LastIndexOf(Path.DirectorySeparatorChar) + 1) + destDBFullPath;
						_log.Info("Dest DB Path: [{0}]", destDBFullPath);

						File.Move(sourceDBFullPath, destDBFullPath);

						_oldDbPath = destDBFullPath;
						moveSuccessful = true;

						_log.Info("Database successfully moved");
					}
					catch (Exception ex)
					{
						_log.Error("MoveDB() Failed - Source DB [{0}] Destination DB [{1}]", sourceDBFullPath, destDBFullPath);
						_log.Error("MoveDB() Failed - Error Message [{0}] ", ex.Message);
						_log.Error("MoveDB() Failed - Stack Trace [{0}] ", ex.StackTrace);
						_log.Error("MoveDB() - Full Exeption Details [{0}]", ex);
					}
				} // if database exists

				if (moveSuccessful == true)
				{
					JetReportingConfigurator.CreateDatabase(sourceDBFullPath);
					// If table creation fails, the fresh file is removed, so a later
					// InitializeSessionFactory will have Validate build it again.
					if (!JetReportingConfigurator.CreateTables(connStr))
					{
						File.Delete(sourceDBFullPath);
					}
				}

				_log.Info("<< MoveDB - returning [{0}]", moveSuccessful);
			}

			return moveSuccessful;

		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Closes the session factory first if it is still open, then disposes it.
		/// </summary>
		public void Dispose()
		{
			if (_sessionFactory != null)
			{
				if (!_sessionFactory.IsClosed)
				{
					_sessionFactory.Close();
				}
				_sessionFactory.Dispose();
			}
		}
		#endregion
	}
}
