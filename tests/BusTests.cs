using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using ALNOVIK.ESB.Configuration;
using ALNOVIK.ESB.Contracts;
using Example.Contracts;
using Xunit;

namespace ALNOVIK.ESB.Tests
{
    public class RecordingListener : INotifier
    {
        /// <summary>
        /// The queue is static so entries outlive whatever listener instances WCF creates. It is
        /// concurrent because operations run on WCF worker threads, not the test thread.
        /// </summary>
        public static ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();

        public void Notify(string text)
        {
            // Prefixing the port, 5355 or 5356, lets a test tell which listener host got the text.
            Received.Enqueue(OperationContext.Current.IncomingMessageHeaders.To.Port + " " + text);
        }
    }

    // Hosts, in this process, the example's providers and the bus's stand-in with the example's registry.
    public class BusFixture : IDisposable
    {
        private readonly List<ServiceHost> m_Hosts;

        public BusFixture()
        {
            // The path is resolved from the test output folder, so it depends on how deep that
            // folder sits below the repository root.
            var registry = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/registry.xml");
            // RecordingListener replaces the example's console Listener so that received events
            // can be asserted.
            this.m_Hosts = new List<ServiceHost>(Example.Program.HostProviders(typeof(RecordingListener)));
            // The bus host takes its port from the same EsbConfigurationSection that this test
            // process loads.
            this.m_Hosts.Add(EsbServer.Program.Start(registry, EsbConfigurationSection.GetConfig().Port));
        }

        /// <summary>
        /// xUnit calls this once after all BusTests have run; closing the hosts frees the fixed
        /// ports for the next run.
        /// </summary>
        public void Dispose()
        {
            foreach (var host in this.m_Hosts)
            {
                host.Close();
            }
        }
    }

    public class BusTests : IClassFixture<BusFixture>
    {
        /// <summary>
        /// This is the GUID of the providers configuration file that the bus serves. The first test
        /// expects a copy of it at app_esb/&lt;guid&gt;.xml under the base directory.
        /// </summary>
        private const string c_ProvidersConfigFile = "f996f9a1-f127-441f-b370-40a1da5a42b8";

        [Fact]
        public void BuildServiceByTagsOpensAChannelFromTheDownloadedConfig()
        {
            // 2 + 3 = 5 shows the call reached a provider. The file check shows the configuration
            // was downloaded and stored locally.
            Assert.Equal(5, ServiceBuilder.BuildService<ICalculator>().Add(2, 3));
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app_esb", c_ProvidersConfigFile + ".xml")));
        }

        [Fact]
        public void BuildServiceByProviderNameAndVersion()
        {
            // Version 1 of provider calculator must be registered; version 2 is expected to be
            // absent in CallerGetsTheBusFaultWhereNoServiceMatches.
            Assert.Equal(9, ServiceBuilder.BuildService<ICalculator>("calculator", 1).Add(4, 5));
        }

        [Fact]
        public void CreateServiceCallerByTagsMergesTheCallerTagsOverTheDefaults()
        {
            // With caller=tests a provider still matches, so 6 + 7 = 13. With zone=other no
            // provider matches, and the bus's FaultException surfaces at the call.
            Assert.Equal(13, ServiceBuilder.CreateServiceCaller<ICalculator>(new TagInfo { Name = "caller", Value = "tests" }).Add(6, 7));
            Assert.Throws<FaultException>(() => ServiceBuilder.CreateServiceCaller<ICalculator>(new TagInfo { Name = "zone", Value = "other" }).Add(6, 7));
        }

        [Fact]
        public void CreateServiceCallerByProviderNameAndVersion()
        {
            Assert.Equal(17, ServiceBuilder.CreateServiceCaller<ICalculator>("calculator", 1).Add(8, 9));
        }

        [Fact]
        public void CreateEventInvokerReachesEveryListener()
        {
            var text = Guid.NewGuid().ToString();
            ServiceBuilder.CreateEventInvoker<INotifier>().Notify(text);
            Assert.Contains("5355 " + text, RecordingListener.Received);
            Assert.Contains("5356 " + text, RecordingListener.Received);
        }

        [Fact]
        public void CallerGetsTheBusFaultWhereNoServiceMatches()
        {
            // Three cases match nothing: INotifier requested as a service, and calculator version
            // 2. BuildService fails while building, outside any Add call.
            Assert.Throws<FaultException>(() => ServiceBuilder.CreateServiceCaller<INotifier>().Notify("no service"));
            Assert.Throws<FaultException>(() => ServiceBuilder.CreateServiceCaller<ICalculator>("calculator", 2).Add(1, 2));
            Assert.Throws<FaultException>(() => ServiceBuilder.BuildService<ICalculator>("calculator", 2));
        }

        [Fact]
        public void CallServiceThrowsWhereTheBusHasNoContractAssembly()
        {
            // Neither the random ContractAssembly GUID nor the IMissing contract name refers to
            // anything registered, so CallService must throw before any call is made.
            var config = new ProviderConfigInfo
            {
                ConfigFile = new Guid(c_ProvidersConfigFile),
                ConfigName = "calculator",
                ContractAssembly = Guid.NewGuid(),
                QualifiedContractName = "Example.Contracts.IMissing"
            };

            Assert.Throws<InvalidOperationException>(() => ServiceFactory.CallService(config, "Add", new object[] { 1, 2 }));
        }

        [Fact]
        public void InvokeEventWithoutListenersCallsNothing()
        {
            // The count is taken first because other tests may already have queued entries. Both a
            // null array and an empty array must then add nothing.
            int count = RecordingListener.Received.Count;
            ServiceFactory.InvokeEvent(null, "Notify", new object[] { "none" });
            ServiceFactory.InvokeEvent(new ProviderConfigInfo[0], "Notify", new object[] { "none" });
            Assert.Equal(count, RecordingListener.Received.Count);
        }

        [Fact]
        public void ServiceCallThenEventOfTheSameContractAssemblyBothArrive()
        {
            var text = Guid.NewGuid().ToString();
            // A service call returning 1 + 2 = 3 comes first, then an event on INotifier. Both
            // contracts live in the Example.Contracts assembly.
            Assert.Equal(3, ServiceBuilder.CreateServiceCaller<ICalculator>().Add(1, 2));
            ServiceBuilder.CreateEventInvoker<INotifier>().Notify(text);
            Assert.Contains("5355 " + text, RecordingListener.Received);

            // A minute and a half without calls, then the contract is used again without loading its assembly again.
            Func<int> loaded = () => AppDomain.CurrentDomain.GetAssemblies().Count(a => a.GetName().Name == "Example.Contracts");
            int count = loaded();
            Thread.Sleep(TimeSpan.FromSeconds(90));
            ServiceBuilder.CreateEventInvoker<INotifier>().Notify(text);
            // A second load of the assembly would raise the count, for example from 1 to 2.
            Assert.Equal(count, loaded());
        }
    }
}
