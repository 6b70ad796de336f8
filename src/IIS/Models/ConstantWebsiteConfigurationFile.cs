/*
 * Config file names whose extension selects the JSON or XML reader in IISTool.
 */
namespace Setup.Common.IIS.Models
{
    public static class ConstantWebsiteConfigurationFile
    {
        public static string AppSettingsFile { get { return "appsettings.json"; } }

        public static string WebConfigFile { get { return "web.config"; } }
    }
}
