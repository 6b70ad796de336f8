/*
 * Checks ApplicationSettingsTool against small files written into the test's folder. A JSON
 * appsettings file must have its named connection string replaced while the other keys survive. A
 * missing key must raise MissingFieldException and leave the file untouched, and a web.config
 * appSettings entry must be updated by key. Each test writes its input, calls the tool once, then
 * reads the file back from disk to judge the result.
 */
using Newtonsoft.Json.Linq;
using Setup.Common.ApplicationSettings;
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Setup.Common.Tests
{
    public class ApplicationSettingsToolTests : TemporaryFolder
    {
        private readonly ApplicationSettingsTool tool = new ApplicationSettingsTool();

        [Fact]
        public void ChangeAppsettingsConnectionStringChangesTheNamedOneAndKeepsTheRest()
        {
            var path = Write("appsettings.json", "{ \"ConnectionStrings\": { \"Main\": \"old\", \"Other\": \"kept\" }, \"Logging\": { \"Level\": \"Debug\" } }");

            tool.ChangeAppsettingsConnectionString(path, "Main", "Server=db;Database=m1");

            // The file is parsed again from disk, so the assertions see what the tool saved rather
            // than any object it held in memory.
            var settings = JObject.Parse(File.ReadAllText(path));
            Assert.Equal("Server=db;Database=m1", (string)settings["ConnectionStrings"]["Main"]);
            Assert.Equal("kept", (string)settings["ConnectionStrings"]["Other"]);
            Assert.Equal("Debug", (string)settings["Logging"]["Level"]);
        }

        /// <summary>
        /// The first case has ConnectionStrings without Main. The second has Main only under
        /// Logging, so a key of that name outside ConnectionStrings must not count as found.
        /// </summary>
        [Theory]
        [InlineData("{ \"ConnectionStrings\": { \"Other\": \"kept\" } }")]
        [InlineData("{ \"Logging\": { \"Main\": \"kept\" } }")]
        public void ChangeAppsettingsConnectionStringThrowsForAMissingKeyAndLeavesTheFile(string content)
        {
            var path = Write("appsettings.json", content);

            Assert.Throws<MissingFieldException>(() => tool.ChangeAppsettingsConnectionString(path, "Main", "new"));
            // Comparing the exact original text shows that nothing was written before the
            // exception.
            Assert.Equal(content, File.ReadAllText(path));
        }

        [Fact]
        public void ChangeWebConfigAppSettingChangesTheKey()
        {
            var path = Write("web.config", "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings><add key=\"Mode\" value=\"old\" /><add key=\"Other\" value=\"kept\" /></appSettings></configuration>");

            tool.ChangeWebConfigAppSetting(path, "Mode", "new");

            var settings = XDocument.Load(path).Root.Element("appSettings").Elements("add");
            Assert.Contains(settings, x => (string)x.Attribute("key") == "Mode" && (string)x.Attribute("value") == "new");
            Assert.Contains(settings, x => (string)x.Attribute("key") == "Other" && (string)x.Attribute("value") == "kept");
        }
    }
}
