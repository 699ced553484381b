using System;
using System.Configuration;
using System.Globalization;

namespace MicroIO.Core.Utils
{
    public static class ConfigUtils
    {
        /// <summary>
        /// Reads an appSettings value; the default is given only when the key is absent, so a
        /// present empty value comes back empty.
        /// </summary>
        public static T GetValue<T>(string key, T defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (value == null) return defaultValue;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The connectionStrings entry of that name, null when absent.
        /// </summary>
        public static string getConnectionString(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            return settings == null ? null : settings.ConnectionString;
        }
    }
}
