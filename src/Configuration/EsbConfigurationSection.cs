/*
 * Reads the ESB settings section from the application configuration, registered under SectionName.
 * The section exposes the local folder, server, port, default tags and contract-to-implementation
 * mappings. GetConfig returns a new section holding the attribute defaults when the registered
 * section is missing or of another type, so callers never receive null.
 */
using System.Configuration;

namespace ALNOVIK.ESB.Configuration
{
    public sealed class EsbConfigurationSection : ConfigurationSection
    {
        private const string c_ConfigFolderProperty = "folder";
        private const string c_DefaultTagsProperty = "tags";
        private const string c_MappingsProperty = "mappings";
        private const string c_PortProperty = "port";
        private const string c_ServerProperty = "server";
        /// <summary>
        /// Name passed to ConfigurationManager.GetSection, so it must match the section declared in
        /// the application's configuration file.
        /// </summary>
        public const string SectionName = "zz/esb";

        public static EsbConfigurationSection GetConfig()
        {
            return (ConfigurationManager.GetSection(SectionName) as EsbConfigurationSection) ?? new EsbConfigurationSection();
        }

        /// <summary>
        /// These defaults apply only when an attribute is omitted. ServiceFactory separately falls
        /// back to the same values when the folder or server is blank or the port is zero.
        /// </summary>
        [ConfigurationProperty(c_ConfigFolderProperty, IsRequired = false, DefaultValue = "app_esb")]
        public string ConfigFolder
        {
            get { return (string)this[c_ConfigFolderProperty]; }
            set { this[c_ConfigFolderProperty] = value; }
        }

        [ConfigurationProperty(c_DefaultTagsProperty)]
        public DefaultTagElementCollection DefaultTags
        {
            get { return (DefaultTagElementCollection)this[c_DefaultTagsProperty]; }
        }

        [ConfigurationProperty(c_PortProperty, IsRequired = false, DefaultValue = 5353)]
        public int Port
        {
            get { return (int)this[c_PortProperty]; }
            set { this[c_PortProperty] = value; }
        }

        [ConfigurationProperty(c_ServerProperty, IsRequired = false, DefaultValue = "localhost")]
        public string Server
        {
            get { return (string)this[c_ServerProperty]; }
            set { this[c_ServerProperty] = value; }
        }

        /// <summary>
        /// Contract-to-implementation entries. ServiceBuilder and ServiceFactory use them to decide
        /// whether a contract is served locally.
        /// </summary>
        [ConfigurationProperty(c_MappingsProperty)]
        public ServiceMappingElementCollection ServiceMappings
        {
            get { return (ServiceMappingElementCollection)this[c_MappingsProperty]; }
        }
    }
}
