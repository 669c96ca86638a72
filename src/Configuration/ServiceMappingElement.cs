/*
 * Describes configuration entries that map a service contract type name to an implementation type
 * name, and a collection of these entries keyed by contract name, ignoring case. Callers read the
 * entries through the Type-valued properties, which resolve the stored names on each read. This
 * lets ServiceBuilder and ServiceFactory choose a local class instead of a remote channel for a
 * mapped contract.
 */
using System;
using System.Configuration;

namespace ALNOVIK.ESB.Configuration
{
    public sealed class ServiceMappingElement : ConfigurationElement
    {
        private const string c_ContractProperty = "contract";
        private const string c_ImplementationProperty = "implementation";

        public ServiceMappingElement()
        {
        }

        public ServiceMappingElement(string contract, string implementation)
        {
            this.Contract = contract;
            this.Implementation = implementation;
        }

        /// <summary>
        /// The contract name is the key, so GetElementKey, the string indexer and Remove use it.
        /// </summary>
        [ConfigurationProperty(c_ContractProperty, IsKey = true)]
        public string Contract
        {
            get { return (string)this[c_ContractProperty]; }
            set { this[c_ContractProperty] = value; }
        }

        /// <summary>
        /// Resolved with Type.GetType on every read, which returns null when the type isn't found;
        /// callers skip such entries. The setter stores the assembly-qualified name, so the value
        /// can be resolved from outside the declaring assembly.
        /// </summary>
        public Type ContractType
        {
            get { return Type.GetType(this.Contract); }
            set { this.Contract = value.AssemblyQualifiedName; }
        }

        [ConfigurationProperty(c_ImplementationProperty, IsRequired = true)]
        public string Implementation
        {
            get { return (string)this[c_ImplementationProperty]; }
            set { this[c_ImplementationProperty] = value; }
        }

        /// <summary>
        /// Same resolution as ContractType; a null result makes callers ignore the entry.
        /// </summary>
        public Type ImplementationType
        {
            get { return Type.GetType(this.Implementation); }
            set { this.Implementation = value.AssemblyQualifiedName; }
        }
    }

    [ConfigurationCollection(typeof(ServiceMappingElement))]
    public class ServiceMappingElementCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// Shared empty property list returned by Properties, so the collection declares no
        /// attributes of its own.
        /// </summary>
        private static readonly ConfigurationPropertyCollection s_Properties = new ConfigurationPropertyCollection();

        /// <summary>
        /// Keys are compared ignoring case, so two contract names that differ only in case address
        /// the same entry.
        /// </summary>
        public ServiceMappingElementCollection() : base(StringComparer.OrdinalIgnoreCase) { }

        public void Add(ServiceMappingElement element)
        {
            this.BaseAdd(element);
        }

        /// <summary>
        /// An index of -1 means append, which goes to the base add with throwIfExists set to false.
        /// Any other index inserts at that position.
        /// </summary>
        protected override void BaseAdd(int index, ConfigurationElement element)
        {
            if (index == -1)
            {
                base.BaseAdd(element, false);
            }
            else
            {
                base.BaseAdd(index, element);
            }
        }

        public void Clear()
        {
            this.BaseClear();
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ServiceMappingElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ServiceMappingElement)element).Contract;
        }

        public int IndexOf(ServiceMappingElement settings)
        {
            return this.BaseIndexOf(settings);
        }

        /// <summary>
        /// Removes by Contract only when this instance is found, so an element that isn't in the
        /// collection is ignored.
        /// </summary>
        public void Remove(ServiceMappingElement settings)
        {
            if (this.BaseIndexOf(settings) >= 0)
            {
                this.BaseRemove(settings.Contract);
            }
        }

        public void Remove(string name)
        {
            this.BaseRemove(name);
        }

        public void RemoveAt(int index)
        {
            this.BaseRemoveAt(index);
        }

        public ServiceMappingElement this[string name]
        {
            get { return (ServiceMappingElement)this.BaseGet(name); }
        }

        public ServiceMappingElement this[int index]
        {
            get { return (ServiceMappingElement)this.BaseGet(index); }

            // Removes any entry at that index before inserting, so the new element keeps its
            // position.
            set
            {
                if (this.BaseGet(index) != null)
                {
                    this.BaseRemoveAt(index);
                }

                this.BaseAdd(index, value);
            }
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return s_Properties; }
        }
    }
}
