/*
 * Name/value pair used to select providers, serializable both as a WCF data contract and with
 * runtime serialization.
 */
using System;
using System.Runtime.Serialization;

namespace ALNOVIK.ESB.Contracts
{
    [DataContract]
    [Serializable]
    public class TagInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
