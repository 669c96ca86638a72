/*
 * Transparent proxy of T that forwards each method call to the bus. It makes either a tag-based
 * call, with tags merged once at construction, or a pointed call to a named provider and version.
 * Each invocation creates and disposes a bus service and returns the bus's result with the
 * original arguments. Any exception becomes a faulted return message that is rethrown at the
 * caller.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using ALNOVIK.ESB.Contracts;

namespace ALNOVIK.ESB
{
    internal class ServiceProxy<T> : RealProxy
    {
        /// <summary>
        /// Selects which bus operation Invoke uses. Tags are set only by the tag constructor, and
        /// provider name and version only by the pointed constructor.
        /// </summary>
        private readonly bool m_Pointed;
        private readonly string m_ProviderName;
        private readonly TagInfo[] m_Tags;
        private readonly int m_Version;


        public ServiceProxy(TagInfo[] tags)
            : base(typeof(T))
        {
            this.m_Pointed = false;
            this.m_Tags = ServiceFactory.MergeTags(tags);
        }

        public ServiceProxy(string providerName, int version)
            : base(typeof(T))
        {
            this.m_Pointed = true;
            this.m_ProviderName = providerName;
            this.m_Version = version;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var callMsg = msg as IMethodCallMessage;

            try
            {
                object data;

                var service = ServiceFactory.CreateEsbService();
                using (service as IDisposable)
                {
                    if (this.m_Pointed)
                    {
                        // The bus chooses the provider by contract name, provider name and
                        // version.
                        data = service.CallPointedService(typeof(T).FullName, this.m_ProviderName, this.m_Version, callMsg.MethodName, callMsg.Args);
                    }
                    else
                    {
                        data = service.CallService(typeof(T).FullName, this.m_Tags, callMsg.MethodName, callMsg.Args);
                    }
                }

                return new ReturnMessage(data, callMsg.Args, callMsg.ArgCount, callMsg.LogicalCallContext, callMsg);
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex, callMsg);
            }
        }
    }
}
