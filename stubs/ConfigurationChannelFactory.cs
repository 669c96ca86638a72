// Stand-in for System.ServiceModel.Configuration.ConfigurationChannelFactory<TChannel> of .NET Framework,
// which Mono's System.ServiceModel lacks. Compiled into the library only off Windows (see src/ALNOVIK.ESB.csproj).
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace System.ServiceModel.Configuration
{
    public class ConfigurationChannelFactory<TChannel> : ChannelFactory<TChannel>
    {
        public ConfigurationChannelFactory(string endpointConfigurationName, System.Configuration.Configuration configuration, EndpointAddress remoteAddress)
            : base(CreateEndpoint(endpointConfigurationName, configuration, remoteAddress))
        {
        }

        private static ServiceEndpoint CreateEndpoint(string endpointConfigurationName, System.Configuration.Configuration configuration, EndpointAddress remoteAddress)
        {
            var group = ServiceModelSectionGroup.GetSectionGroup(configuration);
            foreach (ChannelEndpointElement endpoint in group.Client.Endpoints)
            {
                if (endpoint.Name != endpointConfigurationName)
                {
                    continue;
                }

                var bindingSection = group.Bindings[endpoint.Binding];
                var binding = (Binding)Activator.CreateInstance(bindingSection.BindingType);
                foreach (IBindingConfigurationElement element in bindingSection.ConfiguredBindings)
                {
                    if (element.Name == endpoint.BindingConfiguration)
                    {
                        element.ApplyConfiguration(binding);
                    }
                }

                var address = remoteAddress ?? new EndpointAddress(endpoint.Address);
                // The stub takes only the binding and address from the endpoint element and
                // ignores its behaviorConfiguration. The .NET Framework class also applies the
                // configured endpoint behaviors.
                return new ServiceEndpoint(ContractDescription.GetContract(typeof(TChannel)), binding, address);
            }

            throw new InvalidOperationException(string.Format("No client endpoint named '{0}' in {1}.", endpointConfigurationName, configuration.FilePath));
        }
    }
}
