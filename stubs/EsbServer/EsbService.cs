// Stand-in for the bus server behind IEsbService, which this project doesn't hold: it serves the files, services
// and event listeners that a registry XML file lists, and routes calls and events through the library's ServiceFactory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using ALNOVIK.ESB;
using ALNOVIK.ESB.Contracts;

namespace EsbServer
{
    public class EsbService : IEsbService
    {
        public static string RegistryFile { get; set; }

        public object CallPointedService(string contract, string providerName, int version, string method, object[] parameters)
        {
            return ServiceFactory.CallService(this.GetPointedServiceConfig(contract, providerName, version), method, parameters);
        }

        public object CallService(string contract, TagInfo[] tags, string method, object[] parameters)
        {
            return ServiceFactory.CallService(this.GetServiceConfig(contract, tags), method, parameters);
        }

        public BinaryFileInfo DownloadFile(BinaryFileKeyInfo key)
        {
            var file = XDocument.Load(RegistryFile).Root.Elements("file").FirstOrDefault(e => (Guid)e.Attribute("id") == key.BinaryFileID);
            if (file == null)
            {
                return new BinaryFileInfo { BinaryFileID = key.BinaryFileID, FileStream = new MemoryStream() };
            }

            var path = Path.Combine(Path.GetDirectoryName(RegistryFile), (string)file.Attribute("path"));
            return new BinaryFileInfo
            {
                BinaryFileID = key.BinaryFileID,
                FileName = Path.GetFileName(path),
                FileSize = new FileInfo(path).Length,
                FileStream = File.OpenRead(path)
            };
        }

        public ProviderConfigInfo[] GetEventListenerConfigs(string contract, TagInfo[] tags)
        {
            return Find("listener", contract, e => Matches(e, tags)).ToArray();
        }

        public ProviderConfigInfo GetPointedServiceConfig(string contract, string providerName, int version)
        {
            return First(Find("service", contract, e => (string)e.Attribute("provider") == providerName && (int)e.Attribute("version") == version), contract);
        }

        public ProviderConfigInfo GetServiceConfig(string contract, TagInfo[] tags)
        {
            return First(Find("service", contract, e => Matches(e, tags)), contract);
        }

        public void InvokeEvent(string contract, TagInfo[] tags, string method, object[] parameters)
        {
            ServiceFactory.InvokeEvent(this.GetEventListenerConfigs(contract, tags), method, parameters);
        }

        private static IEnumerable<ProviderConfigInfo> Find(string kind, string contract, Func<XElement, bool> match)
        {
            return from e in XDocument.Load(RegistryFile).Root.Elements(kind)
                   where (string)e.Attribute("contract") == contract && match(e)
                   orderby (int)e.Attribute("version") descending
                   select new ProviderConfigInfo
                   {
                       ConfigFile = (Guid)e.Attribute("configFile"),
                       ConfigName = (string)e.Attribute("configName"),
                       ContractAssembly = (Guid)e.Attribute("contractAssembly"),
                       ProviderName = (string)e.Attribute("provider"),
                       QualifiedContractName = contract,
                       Version = (int)e.Attribute("version")
                   };
        }

        private static ProviderConfigInfo First(IEnumerable<ProviderConfigInfo> configs, string contract)
        {
            var config = configs.FirstOrDefault();
            if (config == null)
            {
                throw new FaultException(string.Format("No provider of '{0}' matches the request.", contract));
            }

            return config;
        }

        private static bool Matches(XElement provider, TagInfo[] tags)
        {
            return provider.Elements("tag").All(t => tags.Any(tag => tag.Name == (string)t.Attribute("name") && tag.Value == (string)t.Attribute("value")));
        }
    }
}
