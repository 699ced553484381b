/*
 * Exposes the configured installations as a Configs collection of UpdateInfoConfig elements, keyed
 * by Name. Add and Remove let code edit the list before the Configuration is saved.
 */
using System.Configuration;

namespace ElnoVan.Config
{
    /// <summary>
    /// The installations this service keeps up to date, one UpdateInfoConfig each.
    /// </summary>
    public class UpdateInfoConfigSection : ConfigurationSection
    {
        [ConfigurationProperty("Configs")]
        public UpdateInfoConfigCollection Configs
        {
            get { return (UpdateInfoConfigCollection)base["Configs"]; }
        }
    }

    /// <summary>
    /// Installations keyed by Name.
    /// </summary>
    public class UpdateInfoConfigCollection : ConfigurationElementCollection
    {
        public void Add(UpdateInfoConfig config)
        {
            BaseAdd(config);
        }

        /// <summary>
        /// Removes by key, so any entry whose Name matches goes, even if it is a different
        /// instance.
        /// </summary>
        public void Remove(UpdateInfoConfig config)
        {
            BaseRemove(config.Name);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new UpdateInfoConfig();
        }

        /// <summary>
        /// The collection's key; this makes Name the identity used by BaseAdd and BaseRemove.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((UpdateInfoConfig)element).Name;
        }
    }
}
