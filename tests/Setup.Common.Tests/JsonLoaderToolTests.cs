/*
 * Round-trips a settings object through JsonLoaderTool's Export and Import using a path with no
 * extension, and checks that a ".json" file appears and that the string and list values come back
 * unchanged.
 */
using Setup.Common.JsonLoader;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Setup.Common.Tests
{
    public class JsonLoaderToolTests : TemporaryFolder
    {
        public class Settings
        {
            public string SiteName { get; set; }

            public List<int> Ports { get; set; }
        }

        [Fact]
        public void ExportThenImportThroughAPathWithoutExtensionUsesAJsonFile()
        {
            var tool = new JsonLoaderTool();
            var path = Path.Combine(Folder, "settings");

            tool.Export(new Settings { SiteName = "MedicineOne", Ports = new List<int> { 80, 443 } }, path);
            var settings = tool.Import<Settings>(path);

            // The test expects the extension to be appended, so the file is looked up as path plus
            // ".json" rather than path itself.
            Assert.True(File.Exists(path + ".json"));
            Assert.Equal("MedicineOne", settings.SiteName);
            Assert.Equal(new[] { 80, 443 }, settings.Ports);
        }
    }
}
