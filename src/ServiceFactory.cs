/*
 * Client-side core of the bus. A static constructor reads the ESB section once to fix the local
 * file folder, decide whether the bus is a local class or a net.tcp endpoint, and collect the
 * default tags. Every bus request goes through CreateEsbService. CallService and InvokeEvent call
 * providers directly. They resolve the contract type, ensure the provider's configuration file is
 * downloaded and opened, then build a ConfigurationChannelFactory by reflection and invoke the
 * method on its channel. One MemoryCache and one lock object are shared by all these paths.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Threading;
using ALNOVIK.ESB.Configuration;
using ALNOVIK.ESB.Contracts;
using ALNOVIK.Framework.ServiceModel;
using ALNOVIK.Framework.Utility;

namespace ALNOVIK.ESB
{
    public static class ServiceFactory
    {
        /// <summary>
        /// Holds opened configurations keyed by the config file Guid, and contract types keyed by
        /// "assemblyGuid:typeName". The two key forms can't collide because only the second
        /// contains a colon.
        /// </summary>
        private static readonly MemoryCache s_CacheManager;
        /// <summary>
        /// Default tags fixed at startup; MergeTags starts from these.
        /// </summary>
        private static readonly TagInfo[] s_DefaultTags;
        /// <summary>
        /// Set only when no local IEsbService mapping exists; otherwise it stays null.
        /// </summary>
        private static readonly string s_EsbServiceAddress;
        /// <summary>
        /// Built lazily on the first remote bus access and reused for every later channel.
        /// </summary>
        private static ChannelFactory<IEsbService> s_EsbServiceChannelFactory;
        private static readonly Type s_EsbServiceImplementationType;
        private static readonly string s_Folder;
        /// <summary>
        /// Guards the lazy channel factory, the cache fills and lock-file creation. GetConfig holds
        /// it while EnsureConfigFile takes it again, which works because Monitor locks are
        /// reentrant on the same thread.
        /// </summary>
        private static readonly object s_SyncLock;

        static ServiceFactory()
        {
            s_SyncLock = new object();

            var section = EsbConfigurationSection.GetConfig();

            string folder = section.ConfigFolder;
            // A blank folder falls back to "app_esb", the same default the attribute declares.
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = "app_esb";
            }
            folder = PathHelper.GetFullPath(folder);
            PathHelper.EnsurePath(folder);

            s_Folder = folder;

            s_EsbServiceImplementationType = null;
            // The first mapping whose contract resolves to IEsbService makes the bus a local
            // class, and the loop stops there, so any later such entries are ignored.
            if (section.ServiceMappings != null && 0 < section.ServiceMappings.Count)
            {
                foreach (ServiceMappingElement mapping in section.ServiceMappings)
                {
                    if (mapping.ContractType == typeof(IEsbService))
                    {
                        s_EsbServiceImplementationType = mapping.ImplementationType;
                        break;
                    }
                }
            }

            if (s_EsbServiceImplementationType == null)
            {
                string server = section.Server;
                if (string.IsNullOrWhiteSpace(server))
                {
                    server = "localhost";
                }
                int port = section.Port;
                if (port == 0)
                {
                    port = 5353;
                }

                s_EsbServiceAddress = string.Format("net.tcp://{0}:{1}/esbservice", server, port);
            }

            var tags = new List<TagInfo>();
            // Kept in configuration order. An exactly repeated name here would make Dictionary.Add
            // in MergeTags throw.
            if (section.DefaultTags != null && 0 < section.DefaultTags.Count)
            {
                foreach (DefaultTagElement tag in section.DefaultTags)
                {
                    var info = new TagInfo
                    {
                        Name = tag.Name,
                        Value = tag.Value
                    };

                    tags.Add(info);
                }
            }

            s_DefaultTags = tags.ToArray();
            s_CacheManager = new MemoryCache("ALNOVIK.ESB.ServiceFactory", null);
        }

        /// <summary>
        /// Calls one provider directly. It resolves the contract type, closes
        /// ConfigurationChannelFactory&lt;&gt; over it, and builds the factory from the endpoint
        /// name and the provider's configuration. It then creates a channel and invokes the method
        /// by name. Factory and channel are disposed after this single call, so nothing is reused
        /// between calls.
        /// </summary>
        public static object CallService(ProviderConfigInfo providerConfig, string method, object[] parameters)
        {
            var contract = GetContract(providerConfig);
            var ccfType = typeof(ConfigurationChannelFactory<>).MakeGenericType(contract);
            var config = GetConfig(providerConfig);

            // Reflection is needed because the contract is only known at run time. The null
            // argument fills the remote address parameter, so the address comes from the
            // configuration.
            var factory = Activator.CreateInstance(ccfType, providerConfig.ConfigName, config, null) as ChannelFactory;
            var channel = ccfType.InvokeMember("CreateChannel", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, factory, null);

            using (factory)
            using (channel as IDisposable)
            {
                // InvokeMember picks the overload from the runtime argument types; the result is
                // returned as object.
                return contract.InvokeMember(method, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, channel, parameters);
            }
        }

        /// <summary>
        /// Unlike CallService, this leaves the returned factory for the caller to own and dispose.
        /// </summary>
        public static ChannelFactory<T> CreateChannelFactory<T>(ProviderConfigInfo providerConfig)
        {
            return new ConfigurationChannelFactory<T>(providerConfig.ConfigName, GetConfig(providerConfig), null);
        }

        /// <summary>
        /// A local mapping wins, and each call creates a new instance of the mapped class.
        /// Otherwise each call gets a new channel from the shared factory. Callers dispose either
        /// kind through IDisposable.
        /// </summary>
        internal static IEsbService CreateEsbService()
        {
            if (s_EsbServiceImplementationType == null)
            {
                if (s_EsbServiceChannelFactory == null)
                {
                    lock (s_SyncLock)
                    {
                        if (s_EsbServiceChannelFactory == null)
                        {
                            // Transaction flow lets operations that allow it join the caller's
                            // transaction. Streamed transfer lets DownloadFile return its body as
                            // a stream.
                            var binding = new NetTcpBinding
                            {
                                TransactionFlow = true,
                                TransferMode = TransferMode.Streamed
                            };

                            s_EsbServiceChannelFactory = new ChannelFactory<IEsbService>(binding, new EndpointAddress(s_EsbServiceAddress));
                        }
                    }
                }

                return s_EsbServiceChannelFactory.CreateChannel();
            }
            else
            {
                return LocalServiceFactory.CreateService<IEsbService>(Activator.CreateInstance(s_EsbServiceImplementationType));
            }
        }

        public static T CreateEventInvoker<T>(params TagInfo[] tags)
        {
            return (T)new EventProxy<T>(tags).GetTransparentProxy();
        }

        public static T CreateServiceCaller<T>(params TagInfo[] tags)
        {
            return (T)new ServiceProxy<T>(tags).GetTransparentProxy();
        }

        public static T CreateServiceCaller<T>(string providerName, int version)
        {
            return (T)new ServiceProxy<T>(providerName, version).GetTransparentProxy();
        }


        /// <summary>
        /// Ensures the provider's configuration exists as &lt;guid&gt;.xml in the folder and
        /// returns its path. A &lt;guid&gt;.lock file marks a download in progress. The first
        /// caller that finds neither file creates the lock and downloads; other callers spin until
        /// the lock is gone. The check and the creation run under s_SyncLock, so within this
        /// process only one thread starts the download.
        /// </summary>
        private static string EnsureConfigFile(ProviderConfigInfo config)
        {
            bool needDownload = false;
            var lockFile = Path.Combine(s_Folder, string.Format("{0}.lock", config.ConfigFile));
            var cfgFile = Path.Combine(s_Folder, string.Format("{0}.xml", config.ConfigFile));
            lock (s_SyncLock)
            {
                if (!File.Exists(cfgFile) && !File.Exists(lockFile))
                {
                    // Created and closed at once, because only the file's existence matters.
                    using (File.Create(lockFile)) { }
                    needDownload = true;
                }
            }
            if (needDownload)
            {
                try
                {
                    var service = CreateEsbService();
                    using (service as IDisposable)
                    {
                        var key = new BinaryFileKeyInfo
                        {
                            BinaryFileID = config.ConfigFile
                        };

                        using (var binaryFile = service.DownloadFile(key))
                        {
                            using (var fs = File.Create(cfgFile))
                            {
                                var buffer = new byte[2048];

                                // Copies the body in 2048-byte chunks until Read returns 0.
                                while (true)
                                {
                                    int length = binaryFile.FileStream.Read(buffer, 0, buffer.Length);
                                    if (length == 0)
                                    {
                                        break;
                                    }

                                    fs.Write(buffer, 0, length);
                                }

                                fs.Close();
                            }

                            return cfgFile;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Deletes the partial file so a later call retries the download. The finally
                    // block then deletes the lock so any waiters stop.
                    File.Delete(cfgFile);
                    throw ex;
                }
                finally
                {
                    File.Delete(lockFile);
                }
            }
            else
            {
                // Also reached when the file already exists. Sleep(0) yields the thread while
                // another download holds the lock.
                while (File.Exists(lockFile))
                {
                    Thread.Sleep(0);
                }

                return cfgFile;
            }
        }

        /// <summary>
        /// Returns the opened Configuration for the provider's file, cached under the file Guid and
        /// double-checked under s_SyncLock. On a miss the file is ensured on disk, opened as a
        /// mapped exe configuration, and cached with a one-minute sliding expiration. After a
        /// minute without use it is reopened from the file already on disk.
        /// </summary>
        private static System.Configuration.Configuration GetConfig(ProviderConfigInfo config)
        {
            var key = config.ConfigFile.ToString();
            var value = s_CacheManager[key] as System.Configuration.Configuration;
            if (value == null)
            {
                lock (s_SyncLock)
                {
                    value = s_CacheManager[key] as System.Configuration.Configuration;
                    if (value == null)
                    {
                        var fileName = EnsureConfigFile(config);
                        var map = new ExeConfigurationFileMap
                        {
                            ExeConfigFilename = fileName
                        };

                        value = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

                        var policy = new CacheItemPolicy
                        {
                            SlidingExpiration = TimeSpan.FromMinutes(1)
                        };

                        s_CacheManager.Add(key, value, policy);
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Resolves the contract type once and caches it without sliding expiration, so reads alone
        /// never expire the entry.
        /// </summary>
        private static Type GetContract(ProviderConfigInfo config)
        {
            var key = string.Format("{0}:{1}", config.ContractAssembly, config.QualifiedContractName);
            var value = s_CacheManager[key] as Type;
            if (value == null)
            {
                lock (s_SyncLock)
                {
                    value = s_CacheManager[key] as Type;
                    if (value == null)
                    {
                        value = LoadContractType(config);

                        var policy = new CacheItemPolicy
                        {
                            SlidingExpiration = ObjectCache.NoSlidingExpiration
                        };

                        s_CacheManager.Add(key, value, policy);
                    }
                }
            }

            return value;
        }
        
        /// <summary>
        /// Merges the caller's tags with the defaults before the bus selects listeners.
        /// </summary>
        public static ProviderConfigInfo[] GetEventListenerConfigs(string contract, params TagInfo[] tags)
        {
            var service = CreateEsbService();
            using (service as IDisposable)
            {
                return service.GetEventListenerConfigs(contract, MergeTags(tags));
            }
        }

        /// <summary>
        /// A pointed lookup names the provider and version directly, so no tags are sent.
        /// </summary>
        public static ProviderConfigInfo GetPointedServiceConfig(string contract, string providerName, int version)
        {
            var service = CreateEsbService();
            using (service as IDisposable)
            {
                return service.GetPointedServiceConfig(contract, providerName, version);
            }
        }

        public static ProviderConfigInfo GetServiceConfig(string contract, params TagInfo[] tags)
        {
            var service = CreateEsbService();
            using (service as IDisposable)
            {
                return service.GetServiceConfig(contract, MergeTags(tags));
            }
        }

        /// <summary>
        /// A null or empty list returns at once. The contract is resolved only from the first
        /// config and reused for every listener. Each listener gets its own factory and channel,
        /// disposed after its call. An exception from one listener stops the loop, so later
        /// listeners aren't called.
        /// </summary>
        public static void InvokeEvent(ProviderConfigInfo[] listenerConfigs, string method, object[] parameters)
        {
            if (listenerConfigs == null || listenerConfigs.Length == 0)
            {
                return;
            }

            var contract = GetContract(listenerConfigs[0]);
            var ccfType = typeof(ConfigurationChannelFactory<>).MakeGenericType(contract);

            foreach (var providerConfig in listenerConfigs)
            {
                var config = GetConfig(providerConfig);

                var factory = Activator.CreateInstance(ccfType, providerConfig.ConfigName, config, null) as ChannelFactory;
                var channel = ccfType.InvokeMember("CreateChannel", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, factory, null);

                using (factory)
                using (channel as IDisposable)
                {
                    contract.InvokeMember(method, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, channel, parameters);
                }
            }
        }

        /// <summary>
        /// Tries Type.GetType on the qualified name first. If that fails, it downloads the contract
        /// assembly by its file key, buffers all of it in memory, loads it from the bytes, and
        /// looks up the type there.
        /// </summary>
        private static Type LoadContractType(ProviderConfigInfo config)
        {
            var contract = Type.GetType(config.QualifiedContractName);
            if (contract != null)
            {
                return contract;
            }

            var service = CreateEsbService();
            using (service as IDisposable)
            {
                var key = new BinaryFileKeyInfo
                {
                    BinaryFileID = config.ContractAssembly
                };

                Assembly asm;
                using (var binaryFile = service.DownloadFile(key))
                {
                    using (var ms = new MemoryStream())
                    {
                        var buffer = new byte[2048];

                        while (true)
                        {
                            int length = binaryFile.FileStream.Read(buffer, 0, buffer.Length);
                            if (length == 0)
                            {
                                break;
                            }

                            ms.Write(buffer, 0, length);
                        }

                        // An empty download throws an InvalidOperationException whose message
                        // includes the contract name.
                        if (ms.Length == 0)
                        {
                            throw new InvalidOperationException(string.Format("未找到契约‘{0}’所在的程序集！", config.QualifiedContractName));
                        }

                        asm = Assembly.Load(ms.ToArray());
                    }
                }

                // Assembly.GetType returns null when the loaded assembly has no type with that
                // name.
                return asm.GetType(config.QualifiedContractName);
            }
        }

        /// <summary>
        /// Starts from the default tags and lets the caller's tags override them by exact,
        /// case-sensitive name; a later duplicate among the caller's tags wins. For example,
        /// defaults {env=prod, region=a} with caller tags {env=test} give env=test and region=a.
        /// Null or empty caller tags give just the defaults.
        /// </summary>
        internal static TagInfo[] MergeTags(TagInfo[] tags)
        {
            var map = new Dictionary<string, TagInfo>();
            foreach (var tag in s_DefaultTags)
            {
                map.Add(tag.Name, tag);
            }

            if (tags != null && tags.Length > 0)
            {
                foreach (var tag in tags)
                {
                    map[tag.Name] = tag;
                }
            }

            return map.Values.ToArray();
        }
    }
}
