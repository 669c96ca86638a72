/*
 * Defines a configuration element that holds one name/value tag, and a collection of these
 * elements keyed by Name. The collection builds a new element for each entry read from
 * configuration and uses that element's Name as its key. Keys are compared ignoring case, so names
 * that differ only in case address the same entry.
 */
using System;
using System.Configuration;

namespace ALNOVIK.ESB.Configuration
{
    public sealed class DefaultTagElement : ConfigurationElement
    {
        /// <summary>
        /// Attribute names under which the two values are stored in the element's property bag.
        /// </summary>
        private const string c_NameProperty = "name";
        private const string c_ValueProperty = "value";

        /// <summary>
        /// Parameterless constructor, used by the collection's CreateNewElement when entries are
        /// read from configuration.
        /// </summary>
        public DefaultTagElement()
        {
        }

        public DefaultTagElement(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// Name is the key property: GetElementKey returns it, and the string indexer and
        /// Remove(string) look it up.
        /// </summary>
        [ConfigurationProperty(c_NameProperty, IsKey = true)]
        public string Name
        {
            get { return (string)this[c_NameProperty]; }
            set { this[c_NameProperty] = value; }
        }

        /// <summary>
        /// A tag entry without a value attribute fails validation when the section is loaded.
        /// </summary>
        [ConfigurationProperty(c_ValueProperty, IsRequired = true)]
        public string Value
        {
            get { return (string)this[c_ValueProperty]; }
            set { this[c_ValueProperty] = value; }
        }
    }

    [ConfigurationCollection(typeof(DefaultTagElement))]
    public class DefaultTagElementCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// Shared empty property list returned by Properties, so the collection declares no
        /// attributes of its own.
        /// </summary>
        private static readonly ConfigurationPropertyCollection s_Properties = new ConfigurationPropertyCollection();

        public DefaultTagElementCollection() : base(StringComparer.OrdinalIgnoreCase) { }

        public void Add(DefaultTagElement element)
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
            return new DefaultTagElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((DefaultTagElement)element).Name;
        }

        public int IndexOf(DefaultTagElement settings)
        {
            return this.BaseIndexOf(settings);
        }

        /// <summary>
        /// Looks up the given instance first and removes by its Name only when it is found, so an
        /// element that isn't in the collection is ignored.
        /// </summary>
        public void Remove(DefaultTagElement settings)
        {
            if (this.BaseIndexOf(settings) >= 0)
            {
                this.BaseRemove(settings.Name);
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

        public DefaultTagElement this[string name]
        {
            get { return (DefaultTagElement)this.BaseGet(name); }
        }

        public DefaultTagElement this[int index]
        {
            get { return (DefaultTagElement)this.BaseGet(index); }

            // Removes any entry at that index before inserting, so the new element takes the same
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
