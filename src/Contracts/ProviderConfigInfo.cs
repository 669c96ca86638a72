/*
 * Describes one provider returned by the bus. ConfigFile is the stored-file key of its client
 * configuration, and ConfigName is the endpoint name inside that file. ContractAssembly is the
 * stored-file key of the assembly, used when QualifiedContractName can't be resolved locally.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel.Configuration;

namespace ALNOVIK.ESB.Contracts
{
    [DataContract]
    public class ProviderConfigInfo
    {
        [DataMember]
        public Guid ConfigFile { get; set; }

        [DataMember]
        public string ConfigName { get; set; }

        [DataMember]
        public Guid ContractAssembly { get; set; }

        [DataMember]
        public string ProviderName { get; set; }

        [DataMember]
        public string QualifiedContractName { get; set; }

        [DataMember]
        public int Version { get; set; }
    }
}
