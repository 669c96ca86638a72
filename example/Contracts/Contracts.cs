/*
 * Declares the two WCF contracts the example hosts and calls through the bus: integer addition and
 * text notification.
 */
using System.ServiceModel;

namespace Example.Contracts
{
    [ServiceContract]
    public interface ICalculator
    {
        [OperationContract]
        int Add(int a, int b);
    }

    [ServiceContract]
    public interface INotifier
    {
        [OperationContract]
        void Notify(string text);
    }
}
