/*
 * Edits deployed configuration files in place: a named entry under "ConnectionStrings" in a JSON
 * appsettings file, or an appSettings key in an XML configuration file opened through
 * System.Configuration.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Configuration;
using System.IO;

namespace Setup.Common.ApplicationSettings
{
    public class ApplicationSettingsTool : IApplicationSettingsTool
    {
        /// <summary>
        /// Requires a top-level "ConnectionStrings" entry that already contains the name; otherwise
        /// it throws MissingFieldException before writing anything. The whole file is rewritten
        /// with indented formatting, so its original layout is not kept.
        /// </summary>
        public void ChangeAppsettingsConnectionString(string appsettingsPath, string connectionStringName, string value)
        {
            var fileContent = File.ReadAllText(appsettingsPath);

            var deserializedFileContent = JsonConvert.DeserializeObject<JObject>(fileContent);

            if (!deserializedFileContent.ContainsKey("ConnectionStrings"))
            {
                throw new MissingFieldException("appsettings does not contain ConnectionStrings key.");
            }

            var connectionStringsKey = deserializedFileContent["ConnectionStrings"];

            if (connectionStringsKey[connectionStringName] == null)
            {
                throw new MissingFieldException($"appsettings does not contain \"{connectionStringName}\" key.");
            }

            connectionStringsKey[connectionStringName] = value;

            var result = JsonConvert.SerializeObject(deserializedFileContent, Formatting.Indented);

            File.WriteAllText(appsettingsPath, result);
        }

        /// <summary>
        /// Opens the file as a mapped exe configuration so any path can be edited, sets the value
        /// and saves only the modified sections. The key must already exist in appSettings.
        /// </summary>
        public void ChangeWebConfigAppSetting(string webConfigPath, string appSettingKey, string value)
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = webConfigPath }, ConfigurationUserLevel.None);
            config.AppSettings.Settings[appSettingKey].Value = value;
            config.Save(ConfigurationSaveMode.Modified);
        }
    }
}
