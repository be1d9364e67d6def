using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Minotia.Configuration
{
    /// <summary>
    /// The configuration of the running service.
    /// </summary>
    public static class ConfigurationManager
    {
        /// <summary>
        /// Gets the service's application settings; a missing key throws KeyNotFoundException.
        /// </summary>
        public static IDictionary<string, string> ServiceAppSettings
        {
            get
            {
                var settings = System.Configuration.ConfigurationManager.AppSettings;
                return settings.AllKeys.ToDictionary(key => key, key => settings[key]);
            }
        }

        /// <summary>
        /// Gets the configuration file of the running service.
        /// </summary>
        public static System.Configuration.Configuration GetCurrentServiceConfiguration()
        {
            return System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }
    }
}
