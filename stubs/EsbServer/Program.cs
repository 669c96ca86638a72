// Stand-in for the bus server: hosts EsbService at net.tcp://localhost:{port}/esbservice, the port from the zz/esb
// section, with the registry file given as the first argument, until it is stopped.
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using ALNOVIK.ESB.Configuration;
using ALNOVIK.ESB.Contracts;

namespace EsbServer
{
    public static class Program
    {
        public static ServiceHost Start(string registryFile, int port)
        {
            EsbService.RegistryFile = Path.GetFullPath(registryFile);

            var binding = new NetTcpBinding
            {
                TransactionFlow = true,
                TransferMode = TransferMode.Streamed
            };

            var host = new ServiceHost(typeof(EsbService));
            host.AddServiceEndpoint(typeof(IEsbService), binding, string.Format("net.tcp://localhost:{0}/esbservice", port));
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            int port = EsbConfigurationSection.GetConfig().Port;
            Start(args[0], port);
            Console.WriteLine("EsbServer: listening on port {0} with {1}", port, EsbService.RegistryFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
