/*
 * The contract for changing a connection string in a JSON settings file and an appSettings value
 * in an XML configuration file, implemented by ApplicationSettingsTool.
 */
namespace Setup.Common.ApplicationSettings
{
    public interface IApplicationSettingsTool
    {
        void ChangeAppsettingsConnectionString(string appsettingsPath, string connectionStringName, string value);

        void ChangeWebConfigAppSetting(string webConfigPath, string appSettingKey, string value);
    }
}
