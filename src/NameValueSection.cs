/*
 * Exposes the default collection of a configuration section as name/value settings through the
 * unnamed empty-key property.
 */
using System.Configuration;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class NameValueSection : ConfigurationSection
    {
        [ConfigurationProperty("", IsDefaultCollection = true)]
        public NameValueConfigurationCollection Settings
        {
            get
            {
                return (NameValueConfigurationCollection)base[""];
            }
        }
    }
}
