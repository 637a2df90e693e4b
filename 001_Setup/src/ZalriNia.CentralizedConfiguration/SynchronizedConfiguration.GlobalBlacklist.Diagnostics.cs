/*
 * Synchronizes the global whitelist and blacklist between this node and a master over WCF, keeping
 * the lists in a SQL Server Compact database that each call opens and disposes on its own. Slaves
 * push their whole local list to the master in fixed-size pages, and they can pull the master's
 * blacklist page by page. The master applies incoming adds, deletes or enable-flag updates
 * locally, then queues the same change for every other host. Each change carries OldUpdateDate,
 * the master's stamp before the change, and NewUpdateDate. A slave compares its own stamp with
 * OldUpdateDate and, when its own stamp is smaller, starts a full download instead of applying the
 * delta; bulk transfers are bracketed by TrxMonitor.BeginUpdateSlave/EndUpdateSlave for the
 * machine and module.
 */
using ZalriNia.Logger;
using MEC.Configuration.Base;
using System;
using ZalriNia.Utilities.WCF;
using ZalriNia.ControlLists;
using ZalriNia.ControlLists.GWL;
using ZalriNia.ControlLists.GBL;
using System.ServiceModel;
using System.Data.SqlServerCe;
using System.Data.SqlClient;
using System.ServiceModel.Channels;
using System.Threading;
using System.ServiceModel.Description;
using System.Linq;
using MEC.TicketManager.Base;
using System.Collections.Generic;
namespace ZalriNia.CentralizedConfiguration
{
	/// <summary>
	/// SynchronizedConfiguration Exports a service contract which will be used to transmit 
	/// centralized configuration information to the master server.
	/// </summary>
	public partial class SynchronizedConfiguration : ISynchronizedConfiguration
	{
		#region Public Methods as per Contract
		/// <summary>
		/// Pushes the whole local global whitelist to the master, one page per WCF call, so the
		/// master never receives the list in a single message.
		/// </summary>
		public void SendGlobalWhitelistToMaster()
		{
			_log.Info(">> SendGlobalWhitelistToMaster()");
			// The enabled flag comes from the master server configuration; when it is off nothing
			// is sent and the monitor is never entered.
			if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalWLEnabled == false)
			{
				_log.Info("Global Whitelist is disabled...returning");
				_log.Info("<< SendGlobalWhitelistToMaster()");
				return;
			}
		
			// Returns only when BeginUpdateSlave refuses and first-time sync is ready; if
			// first-time sync is not ready, the push goes ahead even after a refusal. Both early
			// returns sit before the try, so they skip EndUpdateSlave.
			if (TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.GlobalWL) == false && TrxMonitor.FirstTimeSyncReady)
			{
				_log.Info("Another full update is running...returning");
				_log.Info("<< SendGlobalWhitelistToMaster()");
				return;
			}

			// The finally releases the monitor on every path past this point, including exceptions
			// from building the channel.
			try
			{
			CentralizationObj cObj = CHelper.GetMasterServer();

			_log.Info("Connecting to master server...");
			// The port is stored as text and converted here; a value that is not numeric throws
			// inside the try, and the finally still runs.
			var cf = CHelper.BuildChannelFactory(cObj.MultiNodeSetup.MasterServer, Convert.ToInt32(cObj.MultiNodeSetup.RemotePort));

			using (WcfClientChannel<ISynchronizedConfiguration> clientChannel = cf.GetClientChannel())
			{
				var wcfHost = clientChannel.Channel;

				using (var dbHandler = new CDBFactory(SetupType.SqlServerCe).GetGlobalWhitelistDB())
				{
					try
					{
						// The database handle must be initialized before the total or any page is
						// read.
						dbHandler.Init(CHelper.GetControlListDBPath());
						int gwlSize = dbHandler.GetGlobalWhitelistTotal();
						_log.Info("Global Whitelist Size: [{0}]", gwlSize);
						
						int i = 0;
						// The page index is tested before it is incremented, so pages are
						// requested 1-based. With 250 rows and a BatchSize of 100: 0<250 sends
						// page 1, 100<250 sends page 2, 200<250 sends page 3, then 300<250 stops.
						// With zero rows nothing is sent.
						while (i++ * Cfg.BatchSize < gwlSize)
						{
							var gwlContract = new GWContract()
							{
								AllGlobalWhitelist = dbHandler.GetGlobalWhitelist(i, Cfg.BatchSize),
								NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.GlobalWL)
							};

							// A failed call lands in the catch below and ends the loop, so pages
							// after the failing one are not sent. Pages already sent stay on the
							// master.
							wcfHost.AddToMasterGlobalWhitelist(gwlContract);
						}

					}
					catch (Exception ex)
					{
						_log.Error("Error while sending global whitelist to master: {0}", ex);
					}
				}
				_log.Info("<< SendGlobalWhitelistToMaster()");
			}
			}
			finally
			{
				// Runs even when the send failed, so the module's slot is freed for the next full
				// update.
				TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.GlobalWL);
			}
		}

		/// <summary>
		/// Pulls the master's global blacklist into the local database page by page, then stores
		/// the last stamp received as the local blacklist timestamp.
		/// </summary>
		public void InitializeGlobalBlacklistDownload()
		{
			_log.Info(">> InitializeGlobalBlacklistDownload()");
			if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalBLEnabled == false)
			{
				_log.Info("Global Blacklist is disabled...returning");
				_log.Info("<< InitializeGlobalBlacklistDownload()");
				return;
			}

			// Same gate as the whitelist push: the download is skipped only when the monitor
			// refuses and first-time sync is ready.
			if (TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.GlobalBL) == false && TrxMonitor.FirstTimeSyncReady)
			{
				_log.Info("Another full update is running...returning");
				_log.Info("<< InitializeGlobalBlacklistDownload()");
				return;
			}

			try
			{
			CentralizationObj cObj = CHelper.GetMasterServer();
			_log.Info("Connecting to master server...");
			var cf = CHelper.BuildChannelFactory(cObj.MultiNodeSetup.MasterServer, Convert.ToInt32(cObj.MultiNodeSetup.RemotePort));

			using (WcfClientChannel<ISynchronizedConfiguration> clientChannel = cf.GetClientChannel())
			{
				var wcfHost = clientChannel.Channel;

				// The master's row count decides how many pages are requested; the master returns
				// 0 when its blacklist is disabled or its database cannot be opened.
				var gblSize = wcfHost.GetGlobalBlacklistSizeFromMaster();
				// Starts as DateTime.MinValue and keeps that value when the master reports zero
				// rows, because no page updates it.
				var timeStamp = new DateTime();

				// PageNumber is 1-based, matching how the master pages its rows.
				var chunkSize = new ChunkSize() { PageNumber = 1, PageSize = Cfg.BatchSize};
				_log.Info("Retrieving global blacklist...");
                using (var gblDb = new CDBFactory(SetupType.SqlServerCe).GetGlobalBlacklistDB())
                {
                    try
                    {
                        gblDb.Init(CHelper.GetControlListDBPath());
                        // Always fetches at least page 1, even for an empty list, so the enable
                        // flag is copied from the master.
                        GetOptions(wcfHost, chunkSize, gblDb, gblSize, ref timeStamp);
                        gblDb.Init(CHelper.GetControlListDBPath());
                        // Requests pages while (PageNumber-1)*PageSize is below the total, storing
                        // each page and keeping its NewUpdateDate.
                        while (((chunkSize.PageNumber - 1) * chunkSize.PageSize) < gblSize)
                        {
                            var contract = wcfHost.GetGlobalBlacklistFromMaster(chunkSize);
                            gblDb.AddOrUpdate(contract.AllGlobalBlacklist);
                            timeStamp = contract.NewUpdateDate;
                            _log.Info("Retrieved [{0}] items [{1}]", contract.AllGlobalBlacklist.Count, contract.NewUpdateDate);
                            chunkSize.PageNumber++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.Error("A problem occurred while getting the configuration for Autowhitelist. Ex: {0}", ex);
                        // On any failure the method returns before the timestamp update, so a
                        // partial download never advances the local stamp; the finally still
                        // releases the monitor.
                        return;
                    }
                }
				_log.Info("Updating local timestamp...");
				// Runs only after every page was stored without an exception.
				ControlLists.CHelper.UpdateLocalTimestamp(Module.GlobalBL, timeStamp);
				_log.Info("<< InitializeGlobalBlacklistDownload()");
			}
			}
			finally
			{
				TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.GlobalBL);
			}
		}

		/// <summary>
		/// Fetches page 1 and writes its enable flag locally. When the list is not empty, it also
		/// stores that page and keeps fetching pages until the reported size is covered.
		/// </summary>
		private static void GetOptions(ISynchronizedConfiguration wcfHost, ChunkSize chunkSize, CGBL_DBHandler gblDb, int gblSize, ref DateTime timeStamp)
		{
			var contract = wcfHost.GetGlobalBlacklistFromMaster(chunkSize);
			// The flag is written even when gblSize is 0, so a disabled or empty master list still
			// updates the local flag.
			gblDb.Update(contract.IsGlobalBlacklistEnabled);
			// With gblSize 0 the page 1 items are not stored, PageNumber stays 1 and timeStamp is
			// left unchanged.
			if (gblSize > 0)
			{
				gblDb.AddOrUpdate(contract.AllGlobalBlacklist);
				timeStamp = contract.NewUpdateDate;
				chunkSize.PageNumber++;

				// With 250 rows and PageSize 100, pages 2 and 3 are fetched here and the loop
				// stops when PageNumber reaches 4, because (4-1)*100 is not below 250.
				while (((chunkSize.PageNumber - 1) * chunkSize.PageSize) < gblSize)
				{
					contract = wcfHost.GetGlobalBlacklistFromMaster(chunkSize);
					gblDb.AddOrUpdate(contract.AllGlobalBlacklist);
					timeStamp = contract.NewUpdateDate;
					chunkSize.PageNumber++;
				}
			}
		}

		/// <summary>
		/// Blacklist counterpart of SendGlobalWhitelistToMaster: same gate, monitor bracket and
		/// paging, but using GBContract and AddToMasterGlobalBlacklist.
		/// </summary>
		public void SendGlobalBlacklistToMaster()
		{
			_log.Info(">> SendGlobalBlacklistToMaster()");
			if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalBLEnabled == false)
			{
				_log.Info("Global Blacklist is disabled...returning");
				_log.Info("<< SendGlobalBlacklistToMaster()");
				return;
			}

			if (TrxMonitor.BeginUpdateSlave(Environment.MachineName, Module.GlobalBL) == false && TrxMonitor.FirstTimeSyncReady)
			{
				_log.Info("Another full update is running...returning");
				_log.Info("<< SendGlobalBlacklistToMaster()");
				return;
			}

			try
			{
			CentralizationObj cObj = CHelper.GetMasterServer();

			_log.Info("Connecting to master server...");
			var cf = CHelper.BuildChannelFactory(cObj.MultiNodeSetup.MasterServer, Convert.ToInt32(cObj.MultiNodeSetup.RemotePort));

			using (WcfClientChannel<ISynchronizedConfiguration> clientChannel = cf.GetClientChannel())
			{
				var wcfHost = clientChannel.Channel;

				using (var dbHandler = new CDBFactory(SetupType.SqlServerCe).GetGlobalBlacklistDB())
				{
					try
					{
						dbHandler.Init(CHelper.GetControlListDBPath());
						int gblSize = dbHandler.GetGlobalBlacklistTotal();
						_log.Info("Global Blacklist Size: [{0}]", gblSize);

						int i = 0;
						// Same 1-based paging as the whitelist push: 250 rows in batches of 100
						// give three calls.
						while (i++ * Cfg.BatchSize < gblSize)
						{
							var gblContract = new GBContract()
							{
								AllGlobalBlacklist = dbHandler.GetGlobalBlacklist(i, Cfg.BatchSize),
								NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.GlobalBL)
							};

							wcfHost.AddToMasterGlobalBlacklist(gblContract);
						}

					}
					catch (Exception ex)
					{
						_log.Error("Error while sending global blacklist to master: {0}", ex);
					}
				}
				_log.Info("<< SendGlobalBlacklistToMaster()");
			}
			}
			finally
			{
				TrxMonitor.EndUpdateSlave(Environment.MachineName, Module.GlobalBL);
			}
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Calls LogUpdateTimeStamp(module, timeStamp) only when the observed state equals the
		/// expected one; otherwise it does nothing.
		/// </summary>
		private static void LogUpdateTimeStamp(TimeStampState timeStampState, TimeStampState expectedTimeStampState, Module module, DateTime timeStamp)
		{
			if (timeStampState == expectedTimeStampState)
				LogUpdateTimeStamp(module, timeStamp);
		}

		/// <summary>
		/// Works out the local state against timeStamp first, then applies the same conditional
		/// call.
		/// </summary>
		private static void LogUpdateTimeStamp(TimeStampState expectedTimeStampState, Module module, DateTime timeStamp)
		{
			var localTimestampState = ControlLists.CHelper.GetTimeStampState(module, timeStamp);
			LogUpdateTimeStamp(localTimestampState, expectedTimeStampState, module, timeStamp);
		}

		/// <summary>
		/// Master-side handler for blacklist adds and deletes. It applies the change locally unless
		/// the caller is this machine, then queues a high-priority insert or delete for every other
		/// host.
		/// </summary>
		private static void AddOrDeleteMasterGlobalBlackList(GBContract gblContract, bool isAdd, string methodName)
		{
			_log.Info(">> {0}(List size [{1}])", methodName, gblContract.AllGlobalBlacklist.Count);
			if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalBLEnabled == false)
			{
				_log.Info("Global Blacklist is disabled...returning");
				_log.Info("<< {0}()", methodName);
				return;
			}
			// Both names are lowercased before comparing; a null SenderMachineName throws here.
			var callerMachineName = gblContract.SenderMachineName.ToLowerInvariant();
			var masterMachineName = Environment.MachineName.ToLowerInvariant();
			
			// Records the master's stamp from before this change. Slaves compare their own stamp
			// with it to decide whether they can apply the delta.
			gblContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.GlobalBL);

			// When the master itself sent the change, the local database step and the timestamp
			// step are skipped, and the change is only fanned out.
			if (!CHelper.IsServerNameEqualToMachineName(callerMachineName, masterMachineName))
			{
				using (var dbHandler = new CDBFactory(SetupType.SqlServerCe).GetGlobalBlacklistDB())
				{
					if (dbHandler.Init(CHelper.GetControlListDBPath()) == false)
					{
						_log.Error("Failed to initialize database...returning");
						return;
					}

					// isAdd selects AddOrUpdate or Delete; a false result from either ends the
					// call before any host is scheduled.
					if ((isAdd && (dbHandler.AddOrUpdate(gblContract.AllGlobalBlacklist) == false)) || (!isAdd && (dbHandler.Delete(gblContract.AllGlobalBlacklist) == false)))
					{
						_log.Error("Failed to update database with new list...returning");
						return;
					}
				}

				// The timestamp call happens only if the local stamp is smaller than the new one.
				LogUpdateTimeStamp(TimeStampState.LocalIsSmaller, Module.GlobalBL, gblContract.NewUpdateDate);
				_log.Info(isAdd ? "Successfully added to local db" : "Successfully deleted from local db");
			}

			var tempMultiNodeSetup = CHelper.GetMasterServer();
			// The master and the caller are both left out, because both already hold the change.
			foreach (var hostName in tempMultiNodeSetup.MultiNodeSetup.HostNames)
			{
				// Schedule tx for slaves, excluding the machine that made this call.
				if ((!CHelper.IsServerNameEqualToMachineName(hostName.Server, masterMachineName)) && (!CHelper.IsServerNameEqualToMachineName(hostName.Server, callerMachineName)))
				{
					_log.Info("Scheduling tx for [{0}]", hostName.Server);					
					var actionType = isAdd ? MultiNodeAction.InsertHighPriority : MultiNodeAction.DeleteHighPriority;
					CMultiNodeHandler.AddEntry(gblContract, Module.GlobalBL, actionType, hostName.Server, gblContract.NewUpdateDate, gblContract.OldUpdateDate);
				}
			}
			_log.Info("<< {0}()", methodName);
		}

		/// <summary>
		/// Returns the local blacklist row count, or 0 when the module is disabled or the database
		/// fails to open, so callers cannot tell an empty list from those cases.
		/// </summary>
		public int GetGlobalBlacklistSizeFromMaster()
		{
			_log.Info(">> GetGlobalBlacklistSizeFromMaster()");
			if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalBLEnabled == false)
			{
				_log.Info("Global Blacklist is disabled...returning");
				_log.Info("<< GetGlobalBlacklistSizeFromMaster()");
				return 0;
			}

			var blSize = 0;

			using (var dbHandler = new CDBFactory(SetupType.SqlServerCe).GetGlobalBlacklistDB())
			{
				if (dbHandler.Init(CHelper.GetControlListDBPath()))
				{
					blSize = dbHandler.GetGlobalBlacklistTotal();
				}
			}
			_log.Info("Global Blacklist Size [{0}]", blSize);
			_log.Info("<< GetGlobalBlacklistSizeFromMaster()");
			return blSize;
		}

		/// <summary>
		/// Serves one page of the local blacklist together with the enable flag and the current
		/// stamp. A null chunkSize throws before anything is logged.
		/// </summary>
		public GBContract GetGlobalBlacklistFromMaster(ChunkSize chunkSize)
		{
			if (chunkSize == null)
			{
				throw new ArgumentNullException("chunkSize");
			}
			_log.Info(">> GetBlacklistInChunks");
			_log.Info("Requesting Page [{0}]", chunkSize.PageNumber);
			_log.Info("Page Size [{0}]", chunkSize.PageSize);

			// The stamp is read before the page, so it is the stamp in effect when the page was
			// taken.
			var contract = new GBContract() { NewUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.GlobalBL) };

			using (var dbHandler = new CDBFactory(SetupType.SqlServerCe).GetGlobalBlacklistDB())
			{
				dbHandler.Init(CHelper.GetControlListDBPath());
				contract.AllGlobalBlacklist = dbHandler.GetGlobalBlacklist(chunkSize.PageNumber, chunkSize.PageSize);
				// GetOptions on the slave relies on this flag being present on every page.
				contract.IsGlobalBlacklistEnabled = dbHandler.GetIsGlobalBlocklistEnabled();
			}
			_log.Info("<< GetBlacklistInChunks");
			return contract;
		}

		public void AddToMasterGlobalBlacklist(GBContract gblContract)
		{
			AddOrDeleteMasterGlobalBlackList(gblContract, true, "AddToMasterGlobalBlacklist");
		}

		public void AddToSlaveGlobalBlacklist(GBContract gblContract)
		{
			AddOrDeleteSlaveGlobalBlacklist(gblContract, true, "AddToSlaveGlobalBlacklist");
		}

		public void DeleteFromMasterGlobalBlacklist(GBContract gblContract)
		{
			AddOrDeleteMasterGlobalBlackList(gblContract, false, "DeleteFromMasterGlobalBlacklist");
		}

		public void DeleteFromSlaveGlobalBlacklist(GBContract gblContract)
		{
			AddOrDeleteSlaveGlobalBlacklist(gblContract, false, "DeleteFromSlaveGlobalBlacklist");
		}

		/// <summary>
		/// Master-side handler for a change to the enable flag alone. It follows the same caller
		/// check, stamp handling and fan-out as the add/delete handler, but queues
		/// UpdateHighPriority entries.
		/// </summary>
		public void UpdateToMasterGlobalBlacklist(GBContract gblContract)
		{
			_log.Info(">> UpdateToMasterGlobalBlocklist()");
			if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalBLEnabled == false)
			{
				_log.Info("Global Blocklist is disabled...returning");
				_log.Info("<< UpdateToMasterGlobalBlocklist()");
				return;
			}

            var callerMachineName = gblContract.SenderMachineName.ToLowerInvariant();
			var masterMachineName = Environment.MachineName.ToLowerInvariant();

			// Captured before the local write so that the OldUpdateDate sent to slaves is the
			// stamp from before this update.
			gblContract.OldUpdateDate = ControlLists.CHelper.GetCurrentTimeStamp(Module.GlobalBL);

			if (!CHelper.IsServerNameEqualToMachineName(callerMachineName, masterMachineName))
			{
				using (var dbHandler = new CDBFactory(SetupType.SqlServerCe).GetGlobalBlacklistDB())
				{
					if (dbHandler.Init(CHelper.GetControlListDBPath()) == false)
					{
						_log.Error("Failed to initialize database...returning");
						return;
					}

					// Only IsGlobalBlacklistEnabled is written; AllGlobalBlacklist is ignored on
					// this path.
					if (dbHandler.Update(gblContract.IsGlobalBlacklistEnabled) == false)
					{
						_log.Error("Failed to update database...returning");
						return;
					}

					_log.Info("Successfully added to local db");
				}
				LogUpdateTimeStamp(TimeStampState.LocalIsSmaller, Module.GlobalBL, gblContract.NewUpdateDate);
			}

			var masterServerSetup = CHelper.GetMasterServer();
			foreach (var hostName in masterServerSetup.MultiNodeSetup.HostNames)
			{
				// Schedule tx for slaves, excluding the machine that made this call.
				if ((!CHelper.IsServerNameEqualToMachineName(hostName.Server, masterMachineName)) && (!CHelper.IsServerNameEqualToMachineName(hostName.Server, callerMachineName)))
				{
					_log.Info("Scheduling tx for [{0}]", hostName.Server);
					// The same contract, carrying both dates, is queued for each remaining host.
					CMultiNodeHandler.AddEntry(gblContract, Module.GlobalBL, MultiNodeAction.UpdateHighPriority, hostName.Server, gblContract.NewUpdateDate, gblContract.OldUpdateDate);
				}
			}
			_log.Info("<< UpdateToMasterGlobalBlocklist()");
		}

		/// <summary>
		/// Slave-side handler for an enable-flag change, which applies the flag only when the local
		/// stamp is not smaller than the master's stamp from before the change.
		/// </summary>
		public void UpdateToSlaveGlobalBlacklist(GBContract gblContract)
		{
			_log.Info(">> UpdateToSlaveGlobalBlocklist()");
			if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalBLEnabled == false)
			{
				_log.Info("Global Blocklist synchronization is disabled...returning");
				_log.Info("<< UpdateToSlaveGlobalBlocklist()");
				return;
			}

			// LocalIsSmaller means this slave's stamp is older than OldUpdateDate, so a delta
			// alone would leave it inconsistent.
			var localTimestampState = ControlLists.CHelper.GetTimeStampState(Module.GlobalBL, gblContract.OldUpdateDate);
			if (localTimestampState == TimeStampState.LocalIsSmaller)
			{
				_log.Warn("Local timestamp is smaller then the ops timestamp...forcing a full download.");
				_log.Info("<< UpdateToSlaveGlobalBlocklist()");
				// The full download is queued on the thread pool and this call returns at once,
				// without waiting for it.
				ThreadPool.QueueUserWorkItem(c => LogDownloadFailure(InitializeGlobalBlacklistDownload));
				return;
			}

			_log.Info("Updating local database...");
			using (var dbHandler = new CDBFactory(SetupType.SqlServerCe).GetGlobalBlacklistDB())
			{
				if (dbHandler.Init(CHelper.GetControlListDBPath()) == false)
				{
					_log.Error("Failed to initialize database...returning");
					_log.Info("<< UpdateToSlaveGlobalBlocklist()");
					return;
				}

				if (dbHandler.Update(gblContract.IsGlobalBlacklistEnabled) == false)
				{
					_log.Error("Failed to update database with new list...returning");
					_log.Info("<< UpdateToSlaveGlobalBlocklist()");
					return;
				}
			}
			_log.Info("Updating local database...SUCCESS");
			// The state was computed before the write; the timestamp call runs only if that state
			// was LocalIsLarger.
			LogUpdateTimeStamp(localTimestampState, TimeStampState.LocalIsLarger, Module.GlobalBL, gblContract.NewUpdateDate);
			_log.Info("<< UpdateToSlaveGlobalBlocklist()");
		}

		/// <summary>
		/// Slave-side handler for blacklist adds and deletes, with the same stamp check as the flag
		/// update plus a full-update guard.
		/// </summary>
		private void AddOrDeleteSlaveGlobalBlacklist(GBContract gblContract, bool isAdd, string methodName)
		{
            // Throws while a full update runs on this machine, so the caller gets an exception
            // instead of a silent skip.
            if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.GlobalBL))
			{
				throw new InvalidOperationException("A full update is running"); 
			}
			_log.Info(">> {0}(List size [{1}])", methodName, gblContract.AllGlobalBlacklist.Count);
			if (CHelper.GetMasterServer().ConfigurationSync.IsGlobalBLEnabled == false)
			{
				_log.Info("Global Blacklist is disabled...returning");
				_log.Info("<< {0}()", methodName);
				return;
			}

			// Compares the local stamp with the master's stamp from before the change; only a
			// smaller local stamp triggers the full-download path.
			var localTimestampState = ControlLists.CHelper.GetTimeStampState(Module.GlobalBL, gblContract.OldUpdateDate);
			if (localTimestampState == TimeStampState.LocalIsSmaller)
			{
                // Checked again so that a second full download is not started if one began after
                // the first check.
                if (TrxMonitor.IsFullUpdateRunning(Environment.MachineName, Module.GlobalBL) == false)
                {
                    _log.Warn("Local timestamp is smaller then the old timestamp...forcing a full download.");
                    var t = new Thread(() => LogDownloadFailure(InitializeGlobalBlacklistDownload));
                    t.Start();
                }

				_log.Info("<< {0}()", methodName);
				return;
			}

			_log.Info("Updating local database...");
			using (var dbHandler = new CDBFactory(SetupType.SqlServerCe).GetGlobalBlacklistDB())
			{
				if (dbHandler.Init(CHelper.GetControlListDBPath()) == false)
				{
					_log.Error("Failed to initialize database...returning");
					_log.Info("<< {0}()", methodName);
					return;
				}
				// A false result from AddOrUpdate or Delete leaves the local stamp untouched.
				if ((isAdd && (dbHandler.AddOrUpdate(gblContract.AllGlobalBlacklist) == false)) || (!isAdd && (dbHandler.Delete(gblContract.AllGlobalBlacklist) == false)))
				{
					_log.Error("Failed to update database with new list...returning");
					_log.Info("<< {0}()", methodName);
					return;
				}
			}
			_log.Info("Updating local database...SUCCESS");
			// As in the flag update, the timestamp call runs only when the pre-write state was
			// LocalIsLarger.
			LogUpdateTimeStamp(localTimestampState, TimeStampState.LocalIsLarger, Module.GlobalBL, gblContract.NewUpdateDate);
			_log.Info("<< {0}()", methodName);
		}		
		

		#endregion

        #region new contract methods
	    #region ISynchronizedConfiguration Members

	    /// <summary>
	    /// An empty body lets a client check that a call gets through to this service and back.
	    /// </summary>
	    public void TestConnection()
		{ }

		public DateTime GetModuleTimestamp(Module module)
	    {
	        return ControlLists.CHelper.GetCurrentTimeStamp(module);
	    }

	    /// <summary>
	    /// Reads the master configuration and asks CHelper whether the given module is enabled in
	    /// it.
	    /// </summary>
	    public bool IsModuleEnabled(Module module)
		{
			var masterSetup = CHelper.GetMasterServer();
			var cSync = masterSetup.ConfigurationSync;
			return CHelper.IsLocalModuleEnabled(cSync, module);
		}

		public bool IsSMTPMode()
		{
			return CHelper.IsSMTPMode();
		}
	    #endregion
        #endregion
    }
}
