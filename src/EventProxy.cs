/*
 * Gives callers a transparent proxy of T that forwards every method call to the bus as an event,
 * using tags merged with the defaults once at construction. Each call creates a bus service and
 * disposes it, then returns null along with the original arguments. Any exception becomes a
 * faulted return message, so it is rethrown at the caller.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using ALNOVIK.ESB.Contracts;

namespace ALNOVIK.ESB
{
    internal class EventProxy<T> : RealProxy
    {
        private readonly TagInfo[] m_Tags;

        public EventProxy(TagInfo[] tags)
            : base(typeof(T))
        {
            this.m_Tags = ServiceFactory.MergeTags(tags);
        }

        public override IMessage Invoke(IMessage msg)
        {
            var callMsg = msg as IMethodCallMessage;

            try
            {
                var service = ServiceFactory.CreateEsbService();
                using (service as IDisposable)
                {
                    service.InvokeEvent(typeof(T).FullName, this.m_Tags, callMsg.MethodName, callMsg.Args);
                }

                return new ReturnMessage(null, callMsg.Args, callMsg.ArgCount, callMsg.LogicalCallContext, callMsg);
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex, callMsg);
            }
        }
    }
}
