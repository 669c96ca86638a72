/*
 * Builds typed service clients and prefers a locally configured implementation of a contract over
 * a remote provider. The contract-to-implementation map is loaded once, lazily, from the mappings
 * section. For a mapped contract, a new implementation instance is wrapped by LocalServiceFactory.
 * Otherwise a channel is created from the provider configuration the bus returns for the given
 * tags, or for the given provider name and version. The caller and invoker methods forward to
 * ServiceFactory's proxies, which route each call through the bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALNOVIK.ESB.Configuration;
using ALNOVIK.ESB.Contracts;
using ALNOVIK.Framework.ServiceModel;

namespace ALNOVIK.ESB
{
    public static class ServiceBuilder
    {
        /// <summary>
        /// Guards the one-time build of s_Mappings.
        /// </summary>
        private static object s_SyncLock = new object();
        /// <summary>
        /// Null until the first QueryImplementation call, then kept for the life of the process.
        /// </summary>
        private static Dictionary<Type, Type> s_Mappings;

        public static T BuildService<T>(params TagInfo[] tags)
        {
            Type implementation = QueryImplementation(typeof(T));
            if (implementation != null)
            {
                return LocalServiceFactory.CreateService<T>(Activator.CreateInstance(implementation));
            }
            else
            {
                // Asks the bus for the provider configuration on every build. The channel factory
                // made here isn't kept; only its channel is returned.
                return ServiceFactory.CreateChannelFactory<T>(ServiceFactory.GetServiceConfig(typeof(T).FullName, tags)).CreateChannel();
            }
        }

        public static T BuildService<T>(string providerName, int version)
        {
            Type implementation = QueryImplementation(typeof(T));
            if (implementation != null)
            {
                return LocalServiceFactory.CreateService<T>(Activator.CreateInstance(implementation));
            }
            else
            {
                return ServiceFactory.CreateChannelFactory<T>(ServiceFactory.GetPointedServiceConfig(typeof(T).FullName, providerName, version)).CreateChannel();
            }
        }

        public static T CreateEventInvoker<T>(params TagInfo[] tags)
        {
            return ServiceFactory.CreateEventInvoker<T>(tags);
        }

        public static T CreateServiceCaller<T>(params TagInfo[] tags)
        {
            return ServiceFactory.CreateServiceCaller<T>(tags);
        }

        public static T CreateServiceCaller<T>(string providerName, int version)
        {
            return ServiceFactory.CreateServiceCaller<T>(providerName, version);
        }

        internal static Type QueryImplementation(Type contract)
        {
            // Double-checked locking. The map is filled in a local variable and published only
            // once it is complete, so a thread that sees a non-null field never sees a half-filled
            // dictionary.
            if (s_Mappings == null)
            {
                lock (s_SyncLock)
                {
                    if (s_Mappings == null)
                    {
                        var map = new Dictionary<Type, Type>();

                        var section = EsbConfigurationSection.GetConfig();
                        if (section.ServiceMappings != null && 0 < section.ServiceMappings.Count)
                        {
                            foreach (ServiceMappingElement mapping in section.ServiceMappings)
                            {
                                // Entries whose names don't resolve are skipped. Two entries
                                // resolving to the same contract type make Dictionary.Add throw,
                                // which leaves s_Mappings null, so the next call tries again.
                                if (mapping.ContractType != null && mapping.ImplementationType != null)
                                {
                                    map.Add(mapping.ContractType, mapping.ImplementationType);
                                }
                            }
                        }

                        s_Mappings = map;
                    }
                }
            }

            // Returns null for an unmapped contract, which sends BuildService down the remote
            // path.
            if (s_Mappings.Keys.Contains(contract))
            {
                return s_Mappings[contract];
            }
            else
            {
                return null;
            }
        }
    }
}
