/*
 * Tracks, for every server and module, whether a transfer to that server is in progress. All
 * instances share one static concurrent dictionary keyed by CServerModule, where true means
 * running. Servers are registered with one entry per Module value, and BeginUpdateSlave and
 * EndUpdateSlave flip an entry atomically between false and true. CheckSlaves reconciles the
 * registered servers against a host list, and IsFullUpdateRunning reports every pair as busy until
 * FirstTimeSyncReady is set. The logging methods dump this shared state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using MEC.Configuration.Base;
using ZalriNia.Logger;
using MEC;

namespace ZalriNia.CentralizedConfiguration
{
    public class CTransfersMonitor
    {
        #region Private Member Variables

        private IRemotingHelper _remotingHelper;

        /// <summary>
        /// Static, so every CTransfersMonitor instance reads and writes the same map; a value of
        /// true means a transfer to that server and module is running.
        /// </summary>
        private static ConcurrentDictionary<CServerModule, bool> _currentTransfers = new ConcurrentDictionary<CServerModule, bool>();
        private static ILoggerEx _log = LogManager.GetLogger("CentralizedConfiguration.TransferMonitor");
        private static object _oLock = new object();
        private static bool _bFirstTimeSyncReady = false;

        #endregion Private Member Variables

        #region Constructors

        /// <summary>
        /// Resets the static flag, so constructing any monitor puts every instance back into the
        /// not-ready state, where IsFullUpdateRunning answers true.
        /// </summary>
        public CTransfersMonitor()
        {
            _bFirstTimeSyncReady = false;
        }

        #endregion Constructors
        #region Private Methods

        /// <summary>
        /// Returns a new map holding one false entry for each Module value.
        /// </summary>
        private ConcurrentDictionary<Module, bool> GetCleanTransfersInstance()
        {
            var transfers = new ConcurrentDictionary<Module, bool>();
            foreach (var value in Enum.GetValues(typeof(Module)))
                transfers.TryAdd((Module)value, false);
            return transfers;
        }

        #endregion Private Methods
        #region Properties

        /// <summary>
        /// Created through RemotingActivator on first access and cached in the field afterwards.
        /// </summary>
        private IRemotingHelper RemotingHelper
        {
            get
            {
                if (_remotingHelper != null)
                    return _remotingHelper;

                var ra = new RemotingActivator();
                _remotingHelper = (IRemotingHelper)ra.GetObject(typeof(IRemotingHelper));
                return _remotingHelper;

            }
        }

        #endregion Properties
        #region Public Methods

        /// <summary>
        /// Registers the server with one false entry per Module value. TryAdd leaves existing
        /// entries and their running flags untouched, so repeating the call changes nothing.
        /// </summary>
        public void AddSlave(string serverName)
        {
            _log.Info("AddSlave({0})", serverName);
            foreach (var value in Enum.GetValues(typeof(Module)))
            {
                var slaveModulePair = new CServerModule(serverName, (Module)value);
                _currentTransfers.TryAdd(slaveModulePair, false);

            }
        }

        /// <summary>
        /// Removes every module entry of the server, and TryRemove ignores pairs that are not
        /// present. Matching follows CServerModule, so letter case does not matter.
        /// </summary>
        public void DeleteSlave(string serverName)
        {
            _log.Info("DeleteSlave({0})", serverName);

            foreach (var value in Enum.GetValues(typeof(Module)))
            {
                var outbool = false;
                var slaveModulePair = new CServerModule(serverName, (Module)value);
                _currentTransfers.TryRemove(slaveModulePair, out outbool);
            }
        }

        /// <summary>
        /// Registers an unknown server first, then atomically swaps false to true. It returns false
        /// when the pair is already running, so two callers cannot both start the same server and
        /// module.
        /// </summary>
        public bool BeginUpdateSlave(string serverName, Module mod)
        {
            var ret = false;
            var serverPair = new CServerModule(serverName, mod);

            if (!_currentTransfers.ContainsKey(serverPair))
                // add teh new system to the slaves list
                AddSlave(serverName);

            if (_currentTransfers.TryUpdate(serverPair, true, false))
                ret = true;

            _log.Info("BeginUpdateSlave(Server [{0}] Module [{1}] Success [{2}])", serverName, mod, ret);
            return ret;

        }

        /// <summary>
        /// Swaps true back to false; if the pair is not running or not registered, nothing changes.
        /// </summary>
        public void EndUpdateSlave(string serverName, Module mod)
        {
            _log.Info("EndUpdateSlave(Server [{0}] Module [{1}])", serverName, mod);
            var serverPair = new CServerModule(serverName, mod);
            _currentTransfers.TryUpdate(serverPair, false, true);
        }

        public bool IsFullUpdateRunning(string serverName, Module mod)
        {
            var serverPair = new CServerModule(serverName, mod);

            if (!_currentTransfers.ContainsKey(serverPair))
                // add teh new system to the slaves list
                AddSlave(serverName);

            // Until the first sync is ready, every pair counts as running, which holds callers
            // off.
            if (!FirstTimeSyncReady)
                return true;

            var PairValue = true;
            // When the key is absent, TryGetValue overwrites PairValue with false, so the initial
            // true does not survive a miss.
            _currentTransfers.TryGetValue(serverPair, out PairValue);
            _log.Info("IsFullUpdateRunning(Server: [{0}] Module [{1}] IsUpdateRunning [{2}])", serverName, mod, PairValue);
            return PairValue;
        }

        public void CheckSlaves(List<CentralizationHost> slaves)
        {
            _log.Info("CheckSlaves()");
            foreach (var host in slaves)
            {
                // AdminExceptions serves only as a probe key: AddSlave registers all modules
                // together, so a present probe means the server is already known.
                var serverPair = new CServerModule(host.Server, Module.AdminExceptions);

                if (!_currentTransfers.ContainsKey(serverPair))
                    // add the new system to the slaves list
                    AddSlave(host.Server);
            }

            // Names are collected first and deleted afterwards. A server appears once per module
            // among the keys, so the Contains check keeps each name once.
            var delList = new List<string>();

            // go through the slaves list to find the removed machines from the Configuration
            // but still exists in the server transfers list
            foreach (var key in _currentTransfers.Keys)
            {
                // Host names are lowercased before comparing because the stored keys hold
                // lowercased names.
                var q = slaves.Where(x => x.Server.ToLowerInvariant().Equals(key.ServerName));
                if (q == null || q.Count() == 0)
                {
                    if (!delList.Contains(key.ServerName))
                        delList.Add(key.ServerName);
                }
            }

            foreach (var id in delList)
            {
                // delete it from the list
                DeleteSlave(id);
            }
        }

        public void RemoveAllSlaves()
        {
            _currentTransfers.Clear();
        }

        public void LogStatus()
        {
            // The lock serializes these dumps with one another and with FirstTimeSyncReady; the
            // add, remove and update methods do not take it.
            lock (_oLock)
            {
                _log.Info("==========================================================================================");
                foreach (var serverpair in _currentTransfers.Keys)
                {
                    _log.Info("------------------------------------------------------------------------------------------");
                    _log.Info("Slave [{0}] Module [{1}] IsUpdateRunning [{2}]", serverpair.ServerName, serverpair.Module, _currentTransfers[serverpair]);
                }
                _log.Info("==========================================================================================");
            }
        }

        public void LogStatus(ILoggerEx log)
        {
            lock (_oLock)
            {
                log.Info("==========================================================================================");
                log.Info("First Time Sync Ready: [{0}]", _bFirstTimeSyncReady);

                foreach (var serverpair in _currentTransfers.Keys)
                {
                    log.Info("------------------------------------------------------------------------------------------");
                    log.Info("Slave [{0}] Module [{1}] IsUpdateRunning [{2}]", serverpair.ServerName, serverpair.Module, _currentTransfers[serverpair]);
                }
                log.Info("==========================================================================================");
            }
        }

        /// <summary>
        /// Lists only the pairs whose flag is true.
        /// </summary>
        public void LogRunningTransfers(ILoggerEx log)
        {
            lock (_oLock)
            {
                foreach (var serverpair in _currentTransfers.Keys)
                {
                    if (_currentTransfers[serverpair])
                        log.Info("Slave [{0}] Module [{1}] IsUpdateRunning [{2}]", serverpair.ServerName, serverpair.Module, _currentTransfers[serverpair]);
                }
            }
        }
        /// <summary>
        /// Prints each key's server name, so a server appears once per Module value.
        /// </summary>
        public void LogSlaves(ILoggerEx log)
        {
            lock (_oLock)
            {
                log.Info("First Time Sync Ready: [{0}]", _bFirstTimeSyncReady);
                foreach (var serverpair in _currentTransfers.Keys)
                {
                    log.Info("Slave [{0}]", serverpair.ServerName);
                }
            }
        }

        #endregion Public Methods
        #region Public Properties

        /// <summary>
        /// Backed by the static flag, so setting it on one instance affects all instances.
        /// </summary>
        public bool FirstTimeSyncReady
        {
            get { lock (_oLock) { return _bFirstTimeSyncReady; } }
            set { lock (_oLock) { _bFirstTimeSyncReady = value; } }
        }
        #endregion Public Properties
    }
}
