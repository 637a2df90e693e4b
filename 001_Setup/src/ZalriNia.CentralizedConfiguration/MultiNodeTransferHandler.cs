/*
 * Applies one transferred configuration item to a node for one model type. Both Invoke methods
 * deserialize the XML into a TModel, let the supplied builder copy it into a new TDataContract,
 * and stamp update dates when the contract is a BaseCentralizationContract. They then call the
 * delegate that matches the MultiNodeAction. Invoke uses the master delegates; InvokeOnSlave uses
 * the slave delegates and also passes the previous timestamp. The expressions are compiled once in
 * the constructor, so each call only runs delegates.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Text;
using System.Xml;
using MEC.Configuration.Base;
using ZalriNia.ControlLists;
using ZalriNia.Logger;

namespace ZalriNia.CentralizedConfiguration
{
    internal class MultiNodeTransferHandler<TModel, TDataContract> : IMultiNodeTransferHandler
        where TModel : new()
        where TDataContract : new()
    {
        #region Private Member Variables

        private static readonly ILoggerEx _log = LogManager.GetLogger("Multinode.Transfers");

        /// <summary>
        /// Called with a new empty contract and the deserialized model; whatever it writes into the
        /// contract is what the chosen action receives.
        /// </summary>
        private readonly Action<TDataContract, TModel> _contractBuilder;

        #endregion

        #region Constructors

        public MultiNodeTransferHandler(Action<TDataContract, TModel> contractBuilder,
            Expression<Action<ISynchronizedConfiguration, TDataContract>> addAction = null,
            Expression<Action<ISynchronizedConfiguration, TDataContract>> addSlaveAction = null,
            Expression<Action<ISynchronizedConfiguration, TDataContract>> deleteAction = null,
            Expression<Action<ISynchronizedConfiguration, TDataContract>> deleteSlaveAction = null,
            Expression<Action<ISynchronizedConfiguration, TDataContract>> updateAction = null,
            Expression<Action<ISynchronizedConfiguration, TDataContract>> updateSlaveAction = null)
        {
            _contractBuilder = contractBuilder;

            // Each omitted expression leaves its delegate null. Calling that action later throws
            // inside the try, so Invoke or InvokeOnSlave logs the error and returns false.
            if (addAction != null)
            {
                _addAction = addAction.Compile();
            }

            if (addSlaveAction != null)
            {
                _addSlaveAction = addSlaveAction.Compile();
            }

            if (deleteAction != null)
            {
                _deleteAction = deleteAction.Compile();
            }

            if (deleteSlaveAction != null)
            {
                _deleteSlaveAction = deleteSlaveAction.Compile();
            }

            if (updateAction != null)
            {
                _updateAction = updateAction.Compile();
            }

            if (updateSlaveAction != null)
            {
                _updateSlaveAction = updateSlaveAction.Compile();
            }
        }

        #endregion

        #region Private Fields

        private readonly Action<ISynchronizedConfiguration, TDataContract> _addAction;
        private readonly Action<ISynchronizedConfiguration, TDataContract> _deleteAction;
        private readonly Action<ISynchronizedConfiguration, TDataContract> _updateAction;
        private readonly Action<ISynchronizedConfiguration, TDataContract> _updateSlaveAction;
        private readonly Action<ISynchronizedConfiguration, TDataContract> _deleteSlaveAction;
        private readonly Action<ISynchronizedConfiguration, TDataContract> _addSlaveAction;

        #endregion

        #region Public Methods
        public bool Invoke(CentralizationObj centralization, ISynchronizedConfiguration node, Module module, MultiNodeAction action, string xml, DateTime lastUpdate)
        {
            // Empty or whitespace XML is rejected before anything runs, with ArgumentNullException
            // even for a non-null empty string.
            if (string.IsNullOrWhiteSpace(xml))
            {
                throw new ArgumentNullException("xml");
            }

            // Deserialization and the builder run outside the try, so their exceptions reach the
            // caller instead of turning into false.
            var model = Deserialize(xml);
            var dataContract = new TDataContract();

            _contractBuilder(dataContract, model);

            var baseCentralization = dataContract as BaseCentralizationContract;

            // Contracts not derived from BaseCentralizationContract are passed on without the
            // date.
            if (baseCentralization != null)
            {
                baseCentralization.NewUpdateDate = lastUpdate;
            }

            try
            {
                switch (action)
                {
                    case MultiNodeAction.Add:
                        _addAction(node, dataContract);
                        break;
                    case MultiNodeAction.Delete:
                        _deleteAction(node, dataContract);
                        break;
                    case MultiNodeAction.Update:
                        _updateAction(node, dataContract);
                        break;
                    // Any other action value is only logged, and the method still returns true.
                    default:
                        _log.Info(String.Format("Switch case for MultiNodeAction: \"{0}\" didn't go in any case", action.ToString()));
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Call to master Failed. Error Message: {0}", ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
                return false;
            }
        }

        public bool InvokeOnSlave(CentralizationObj centralization, ISynchronizedConfiguration node, Module module, MultiNodeAction action, string xml, DateTime lastUpdate, DateTime prevTimeStamp)
        {
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentNullException("xml");

            var model = Deserialize(xml);
            var dataContract = new TDataContract();

            _contractBuilder(dataContract, model);

            var baseCentralization = dataContract as BaseCentralizationContract;

            // Slaves receive the previous timestamp as well as the new one set on the master path.
            if (baseCentralization != null)
            {
                baseCentralization.NewUpdateDate = lastUpdate;
                baseCentralization.OldUpdateDate = prevTimeStamp;
            }

            try
            {
                switch (action)
                {
                    case MultiNodeAction.Add:
                        _addSlaveAction(node, dataContract);
                        break;
                    case MultiNodeAction.Delete:
                        _deleteSlaveAction(node, dataContract);
                        break;
                    case MultiNodeAction.Update:
                        _updateSlaveAction(node, dataContract);
                        break;
                    default:
                        _log.Info(String.Format("Switch case for MultiNodeAction: \"{0}\" didn't go in any case", action.ToString()));
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("Call to slave Failed. Error Message: {0}", ex.Message);
                _log.Error("Full Error Details: {0}", ex.ToString());
                return false;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Reads the XML as UTF-8 through an XmlDictionaryReader with default quotas, so payloads
        /// beyond those limits fail. The serializer for TModel comes from
        /// DataContractSerializerFactory.
        /// </summary>
        private TModel Deserialize(string xml)
        {
            var modelType = typeof(TModel);
            using (var memStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                var reader = XmlDictionaryReader.CreateTextReader(memStream, Encoding.UTF8, new XmlDictionaryReaderQuotas(), null);
                var dataContractSerializer = DataContractSerializerFactory.GetSerializer(modelType);

                return (TModel)dataContractSerializer.ReadObject(reader);
            }
        }

        #endregion
    }
}
