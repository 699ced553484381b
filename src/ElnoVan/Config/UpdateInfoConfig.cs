/*
 * Describes one installation in the UpdateInfoConfigSection of the program's configuration file:
 * its name, address, database, site id, backup and program folders, the update application it
 * belongs to, and its kind. Each property reads and writes the attribute of the same name through
 * the base indexer, so a value set in code only reaches the file when the owning Configuration is
 * saved.
 */
using System.Configuration;
using Updates.Common;

namespace ElnoVan.Config
{
    /// <summary>
    /// One installation: where it is, its database, its site and how it is updated.
    /// </summary>
    public class UpdateInfoConfig : ConfigurationElement
    {
        /// <summary>
        /// Name is the key the collection uses to find, replace and remove entries, and is
        /// required, so an entry without it fails when the section is loaded.
        /// </summary>
        [ConfigurationProperty("Name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get { return (string)this["Name"]; }
            set { this["Name"] = value; }
        }

        [ConfigurationProperty("Url")]
        public string Url
        {
            get { return (string)this["Url"]; }
            set { this["Url"] = value; }
        }

        [ConfigurationProperty("DataBaseName")]
        public string DataBaseName
        {
            get { return (string)this["DataBaseName"]; }
            set { this["DataBaseName"] = value; }
        }

        [ConfigurationProperty("EstablishmentUpdateUID")]
        public string EstablishmentUpdateUID
        {
            get { return (string)this["EstablishmentUpdateUID"]; }
            set { this["EstablishmentUpdateUID"] = value; }
        }

        [ConfigurationProperty("BackupLocation")]
        public string BackupLocation
        {
            get { return (string)this["BackupLocation"]; }
            set { this["BackupLocation"] = value; }
        }

        [ConfigurationProperty("Folder")]
        public string Folder
        {
            get { return (string)this["Folder"]; }
            set { this["Folder"] = value; }
        }

        [ConfigurationProperty("UpdateFolder")]
        public string UpdateFolder
        {
            get { return (string)this["UpdateFolder"]; }
            set { this["UpdateFolder"] = value; }
        }

        [ConfigurationProperty("ApplicationID")]
        public string ApplicationID
        {
            get { return (string)this["ApplicationID"]; }
            set { this["ApplicationID"] = value; }
        }

        [ConfigurationProperty("ApplicationName")]
        public string ApplicationName
        {
            get { return (string)this["ApplicationName"]; }
            set { this["ApplicationName"] = value; }
        }

        /// <summary>
        /// Stored as a name of UpdateType, which the configuration system converts to the enum when
        /// the property is read.
        /// </summary>
        [ConfigurationProperty("Tipo")]
        public UpdateType Tipo
        {
            get { return (UpdateType)this["Tipo"]; }
            set { this["Tipo"] = value; }
        }
    }
}
