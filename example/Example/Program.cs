/*
 * Runs a demonstration of the bus library. It opens net.tcp hosts for one ICalculator provider and
 * two INotifier listeners on local ports 5354 to 5356. It then calls Add through ServiceBuilder in
 * four ways and raises one Notify event. The hosts must be open before any call so that routed
 * requests have an endpoint to reach. The tests reuse HostProviders and pass their own listener
 * type.
 */
using System;
using System.ServiceModel;
using ALNOVIK.ESB;
using Example.Contracts;

namespace Example
{
    public class Calculator : ICalculator
    {
        public int Add(int a, int b)
        {
            return a + b;
        }
    }

    public class Listener : INotifier
    {
        public void Notify(string text)
        {
            // IncomingMessageHeaders.To is the address the message was sent to, so each line shows
            // which of the two listener hosts received the text.
            Console.WriteLine("listener at {0} received: {1}", OperationContext.Current.IncomingMessageHeaders.To, text);
        }
    }

    public static class Program
    {
        // Hosts the provider and the two listeners at the addresses of example/providers.config.
        public static ServiceHost[] HostProviders(Type listener)
        {
            // The same listener type is hosted twice, on ports 5355 and 5356, so a single event
            // can reach two listeners.
            return new[]
            {
                Host(typeof(Calculator), typeof(ICalculator), "net.tcp://localhost:5354/calculator"),
                Host(listener, typeof(INotifier), "net.tcp://localhost:5355/listener"),
                Host(listener, typeof(INotifier), "net.tcp://localhost:5356/listener")
            };
        }

        /// <summary>
        /// Open throws if the port is already in use, and the caller must close the returned host.
        /// </summary>
        private static ServiceHost Host(Type implementation, Type contract, string address)
        {
            var host = new ServiceHost(implementation);
            host.AddServiceEndpoint(contract, new NetTcpBinding(), address);
            host.Open();
            return host;
        }

        // Example.exe a b text: adds a and b through each kind of service call, then sends text as an event.
        public static void Main(string[] args)
        {
            var hosts = HostProviders(typeof(Listener));
            // int.Parse throws on non-numeric input, and fewer than three arguments throws
            // IndexOutOfRangeException.
            int a = int.Parse(args[0]);
            int b = int.Parse(args[1]);

            // With arguments 2 and 3, each of these four lines prints 5 when its call reaches
            // Calculator.
            Console.WriteLine("BuildService(tags): {0}", ServiceBuilder.BuildService<ICalculator>().Add(a, b));
            Console.WriteLine("BuildService(providerName, version): {0}", ServiceBuilder.BuildService<ICalculator>("calculator", 1).Add(a, b));
            Console.WriteLine("CreateServiceCaller(tags): {0}", ServiceBuilder.CreateServiceCaller<ICalculator>().Add(a, b));
            Console.WriteLine("CreateServiceCaller(providerName, version): {0}", ServiceBuilder.CreateServiceCaller<ICalculator>("calculator", 1).Add(a, b));
            // Notify returns nothing here; each listener host prints its own line instead.
            ServiceBuilder.CreateEventInvoker<INotifier>().Notify(args[2]);

            // Closing the hosts releases the fixed ports before the process exits.
            foreach (var host in hosts)
            {
                host.Close();
            }
        }
    }
}
