// Stand-in for CloudConfigurationManager of Microsoft.WindowsAzure.ConfigurationManager (not served here): its one called member, reading the program's appSettings.
using System.Configuration;

namespace Microsoft.WindowsAzure
{
    /// <summary>
    /// Only appSettings here; the real one first tries the Azure role configuration.
    /// </summary>
    public static class CloudConfigurationManager
    {
        public static string GetSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }
}
