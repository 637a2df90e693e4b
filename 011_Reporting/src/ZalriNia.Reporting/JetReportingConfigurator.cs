/*
 * Creates the reporting Jet database when its file is missing. CreateDatabase copies an embedded
 * template .mdb to the target path. CreateTables and CreateTableRelationships then run embedded
 * SQL scripts, one statement per line, over a Jet connection. Validate chains these three steps
 * and deletes the file if either script fails, then throws, so a half-built database is not left
 * behind.
 */
using System;
using OleDbCommand = NHibernate.JetDriver.JetDbCommand; // Mono implements no OLE DB: Jet is reached through the Jet driver
using OleDbConnection = NHibernate.JetDriver.JetDbConnection;
using OleDbConnectionStringBuilder = NHibernate.JetDriver.JetConnectionStringBuilder;
using System.IO;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using ZalriNia.Logger;
using NHibernate;
using System.Reflection;

namespace ZalriNia.Reporting
{
	public class JetReportingConfigurator
	{
		private static readonly ILoggerEx _log = LogManager.GetLogger("ReportWriter");

		/// <summary>
		/// Does nothing when the file already exists. The sessionFactory and configuration
		/// arguments are not read here.
		/// </summary>
		public void Validate(ISessionFactory sessionFactory, FluentConfiguration configuration, OleDbConnectionStringBuilder connectionString)
		{
			var path = connectionString.DataSource;

			if (!File.Exists(path))
			{
				var parentDir = Directory.GetParent(path);

				// The parent directory must already exist, because only the file itself is
				// created.
				if (!parentDir.Exists) // check whether data directory exists
				{
					InvalidOperationException ex = new InvalidOperationException("Data directory does not exist");
					throw ex;
				}

				CreateDatabase(path);
				if (!CreateTables(connectionString))
				{
					File.Delete(path);
					throw new InvalidOperationException("Table creation failed");
				}

				if (!CreateTableRelationships(connectionString))
				{
					File.Delete(path);
					throw new InvalidOperationException("Table relationship creation failed");
				}
			}
		}

		/// <summary>
		/// FileMode.CreateNew makes this throw if a file already exists at path, so callers invoke
		/// it only after the old file is gone or was never there.
		/// </summary>
		public static void CreateDatabase(string path)
		{
			// Copy database from resource to desired location
			Assembly assembly = Assembly.GetExecutingAssembly();
			var resourceStream = assembly.GetManifestResourceStream("ZalriNia.Reporting.Template.jet_template.mdb");

			if (resourceStream == null)
			{
				throw new InvalidOperationException("Stream not found for template DB");
			}

			using (var stream = File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
			{
				resourceStream.CopyTo(stream);
				stream.Flush();
				stream.Close();
			}
		}


		/// <summary>
		/// Runs each line of the embedded script as one statement, in file order. The first failing
		/// statement ends the loop and makes this return false. Statements already executed stay
		/// applied.
		/// </summary>
		public static bool CreateTables(OleDbConnectionStringBuilder connStr)
		{
			bool retVal = true;

			StreamReader sr = null;

			try
			{
				_log.Info("Creating Tables...");

				var assembly = Assembly.GetExecutingAssembly();

				sr = new StreamReader(assembly.GetManifestResourceStream(@"ZalriNia.Reporting.AccessTables.txt"));

				if (sr == null)
				{
					_log.Info("StreamReader is NULL");
					throw new Exception("StreamReader is NULL");
				}

				using (var cnn = new OleDbConnection(connStr.ToString()))
				{
					cnn.Open();
					var cmd = new OleDbCommand("", cnn);

					while ((cmd.CommandText = sr.ReadLine()) != null)
					{
						_log.Info("Executing sql [{0}] ", cmd.CommandText);
						cmd.ExecuteNonQuery();
						_log.Info("Execution succeeded");
					}
					cnn.Close();
				}
			}
			catch (Exception ex)
			{
				_log.Error("Access - CreateAllTables() Failed - Error Message [{0}] ", ex.Message);
				_log.Error("Access - CreateAllTables() Failed - Stack Trace [{0}] ", ex.StackTrace);
				_log.Error("Access - CreateAllTables() Full Exeption Details [{0}]", ex);

				retVal = false;
			}
			finally
			{
				if (sr != null)
				{
					sr.Close();
				}
			}

			return retVal;
		}


		/// <summary>
		/// Works like CreateTables but with the relationships script. It must run after the tables
		/// it links exist.
		/// </summary>
		public static bool CreateTableRelationships(OleDbConnectionStringBuilder connStr)
		{
			bool retVal = true;

			StreamReader sr = null;

			try
			{
				_log.Info("Creating Relationships...");

				var assembly = Assembly.GetExecutingAssembly();

				sr = new StreamReader(assembly.GetManifestResourceStream(@"ZalriNia.Reporting.AccessRelationships.txt"));

				if (sr == null)
				{
					_log.Info("StreamReader is NULL");
					throw new Exception("StreamReader is NULL");
				}

				using (var cnn = new OleDbConnection(connStr.ToString()))
				{
					cnn.Open();
					var cmd = new OleDbCommand("", cnn);

					while ((cmd.CommandText = sr.ReadLine()) != null)
					{
						_log.Info("Executing sql [{0}] ", cmd.CommandText);
						cmd.ExecuteNonQuery();
						_log.Info("Execution succeeded");
					}
					cnn.Close();
				}
			}
			catch (Exception ex)
			{
				_log.Error("Access - CreateTableRelationships() Failed - Error Message [{0}] ", ex.Message);
				_log.Error("Access - CreateTableRelationships() Failed - Stack Trace [{0}] ", ex.StackTrace);
				_log.Error("Access - CreateTableRelationships() Full Exeption Details [{0}]", ex);

				retVal = false;
			}
			finally
			{
				if (sr != null)
				{
					sr.Close();
				}
			}

			return retVal;
		}
	}
}
