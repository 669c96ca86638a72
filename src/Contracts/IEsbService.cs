/*
 * Declares the bus operations exposed over WCF: calling a service chosen by tags or by provider
 * name and version, raising an event to listeners, fetching provider configuration, and
 * downloading stored files. Service calls and events may join the caller's transaction.
 * Configuration lookups and downloads never flow one.
 */
using System.ServiceModel;
using ALNOVIK.ESB.Configuration;
using ALNOVIK.Framework.Utility;

namespace ALNOVIK.ESB.Contracts
{
    [ServiceContract(SessionMode = SessionMode.Allowed)]
    public interface IEsbService
    {
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        object CallPointedService(string contract, string providerName, int version, string method, object[] parameters);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        object CallService(string contract, TagInfo[] tags, string method, object[] parameters);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.NotAllowed)]
        BinaryFileInfo DownloadFile(BinaryFileKeyInfo key);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.NotAllowed)]
        ProviderConfigInfo[] GetEventListenerConfigs(string contract, TagInfo[] tags);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.NotAllowed)]
        ProviderConfigInfo GetPointedServiceConfig(string contract, string providerName, int version);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.NotAllowed)]
        ProviderConfigInfo GetServiceConfig(string contract, TagInfo[] tags);

        /// <summary>
        /// Returns nothing, so EventProxy reports a null result once this call completes.
        /// </summary>
        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        void InvokeEvent(string contract, TagInfo[] tags, string method, object[] parameters);
    }
}
