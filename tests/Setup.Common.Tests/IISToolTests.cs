/*
 * Drives IISTool against an applicationHost.config written per test into the temporary folder,
 * found through APPLICATIONHOST_CONFIG. SETUP_COMMON_SITES names that folder, so physical paths
 * can also be written through the variable. Configure writes two pools, DefaultAppPool on v4.0 and
 * CorePool with an empty runtime, plus the given sites and modules. Site builds each site element
 * together with a folder of marker files. Tests call the tool and check its returned models or the
 * saved XML read through Saved, covering creation, lookups, connection strings, modules, start and
 * stop, always-running settings, address choice and port range.
 */
using ServerManager = Microsoft.Web.Administration.ServerManager;
using ObjectState = Microsoft.Web.Administration.ObjectState;
using Newtonsoft.Json.Linq;
using Setup.Common.IIS;
using Setup.Common.IIS.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Setup.Common.Tests
{
    /// <summary>
    /// Runs IISTool through the IIS stand-in on a configuration file of each test's own; the tests
    /// of this class run one at a time, as they share APPLICATIONHOST_CONFIG.
    /// </summary>
    public class IISToolTests : TemporaryFolder
    {
        private readonly IISTool tool = new IISTool();
        /// <summary>
        /// Path of the per-test configuration file, also published through APPLICATIONHOST_CONFIG.
        /// </summary>
        private readonly string configuration;
        /// <summary>
        /// Expected version for sites whose bin dll is a copy of the Newtonsoft.Json assembly, read
        /// from that same file.
        /// </summary>
        private readonly string dllVersion = FileVersionInfo.GetVersionInfo(typeof(JObject).Assembly.Location).FileVersion;
        /// <summary>
        /// Site ids start at 2 because Site increments before use, and they stay unique across all
        /// sites built in one test.
        /// </summary>
        private int lastId = 1;

        public IISToolTests()
        {
            configuration = Path.Combine(Folder, "applicationHost.config");
            Environment.SetEnvironmentVariable("APPLICATIONHOST_CONFIG", configuration);
            // Lets SiteUnderVariable write physical paths that begin with %SETUP_COMMON_SITES% and
            // resolve back to Folder.
            Environment.SetEnvironmentVariable("SETUP_COMMON_SITES", Folder);
        }

        private void Configure(string sites, string modules = "")
        {
            // Both pools are always present. The sites and modules fragments are spliced in as raw
            // XML, with applicationDefaults after the sites.
            File.WriteAllText(configuration, "<configuration><system.applicationHost><applicationPools>" +
                "<add name=\"DefaultAppPool\" managedRuntimeVersion=\"v4.0\" /><add name=\"CorePool\" managedRuntimeVersion=\"\" /></applicationPools>" +
                $"<sites>{sites}<applicationDefaults applicationPool=\"DefaultAppPool\" /></sites></system.applicationHost>" +
                $"<system.webServer><modules>{modules}</modules></system.webServer></configuration>");
        }

        /// <summary>
        /// A site on a pool whose folder holds the given files; a file under bin is a versioned dll.
        /// </summary>
        private string Site(string name, string pool, string bindings, params string[] files)
        {
            var path = Path.Combine(Folder, name);
            foreach (var file in files)
            {
                // Every listed file first gets the same JSON holding two connection strings, so a
                // site given appsettings.json has values to read.
                Write(Path.Combine(name, file), "{ \"ConnectionStrings\": { \"MedicineOneConnectionString\": \"Server=api\", \"MedicineOneIdentityConnectionString\": \"Server=identity\" } }");
                if (file.StartsWith("bin"))
                {
                    // A bin file is then overwritten with the Newtonsoft.Json assembly, so it
                    // carries a real file version equal to dllVersion.
                    File.Copy(typeof(JObject).Assembly.Location, Path.Combine(path, file), true);
                }
            }

            // Any binding string containing "*:91:" puts the root virtual directory at /app. This
            // is how the address test gets a path segment.
            var virtualDirectory = bindings.Contains("*:91:") ? "/app" : "/";
            return $"<site name=\"{name}\" id=\"{++lastId}\"><application path=\"/\" applicationPool=\"{pool}\"><virtualDirectory path=\"{virtualDirectory}\" physicalPath=\"{path}\" /></application>" +
                $"<bindings>{string.Concat(bindings.Split(' ').Select(x => $"<binding protocol=\"{x.Split('/')[0]}\" bindingInformation=\"{x.Split('/')[1]}\" />"))}</bindings></site>";
        }

        /// <summary>
        /// A site whose physical path starts with an environment variable, as IIS paths often do.
        /// </summary>
        private string SiteUnderVariable(string name, string pool, string bindings, params string[] files) => Site(name, pool, bindings, files).Replace(Folder, "%SETUP_COMMON_SITES%");

        /// <summary>
        /// Reads the saved file afresh and requires exactly one element of that tag with the given
        /// name, so a duplicate fails the test.
        /// </summary>
        private XElement Saved(string elementName, string name) => XDocument.Load(configuration).Descendants(elementName).Single(x => (string)x.Attribute("name") == name);

        [Fact]
        public void CreateWebsiteCreatesAnHttpSiteOnANewNetCorePool()
        {
            Configure("");

            tool.CreateWebsite(new NewWebsite("NewPool", "Api", new Binding(BindingType.http, "api.local", "0.0.0.0", 8080, null), ManagedRuntimeVersion.NetCore, Path.Combine(Folder, "Api")));

            var pool = Saved("add", "NewPool");
            Assert.Equal("", (string)pool.Attribute("managedRuntimeVersion"));
            Assert.Equal("true", (string)pool.Attribute("autoStart"));
            var site = Saved("site", "Api");
            Assert.Equal("true", (string)site.Attribute("serverAutoStart"));
            Assert.Equal("NewPool", (string)site.Element("application").Attribute("applicationPool"));
            Assert.Equal(Path.Combine(Folder, "Api"), (string)site.Element("application").Element("virtualDirectory").Attribute("physicalPath"));
            Assert.Equal("*:8080:api.local", (string)site.Element("bindings").Element("binding").Attribute("bindingInformation"));
        }

        [Fact]
        public void CreateWebsiteCreatesAnHttpsSiteWithItsCertificateOnAnExistingPool()
        {
            Configure("");

            // CorePool already exists, so its empty runtime stays even though NetFrameworkV4 is
            // requested. The certificate bytes are saved as upper-case hex: 0xAB, 0x01 gives AB01.
            tool.CreateWebsite(new NewWebsite("CorePool", "Secure", new Binding(BindingType.https, "", "127.0.0.1", 8443, new byte[] { 0xAB, 0x01 }), ManagedRuntimeVersion.NetFrameworkV4, Path.Combine(Folder, "Secure")));

            Assert.Equal("", (string)Saved("add", "CorePool").Attribute("managedRuntimeVersion"));
            var site = Saved("site", "Secure");
            Assert.Equal("CorePool", (string)site.Element("application").Attribute("applicationPool"));
            var binding = site.Element("bindings").Element("binding");
            Assert.Equal("https", (string)binding.Attribute("protocol"));
            // A specific address is kept as given, and an empty host leaves the trailing colon.
            Assert.Equal("127.0.0.1:8443:", (string)binding.Attribute("bindingInformation"));
            Assert.Equal("AB01", (string)binding.Attribute("certificateHash"));
        }

        [Fact]
        public void GetWebsiteByNameFindsTheProductSiteWithItsVersion()
        {
            // Server holds the server markers on the default pool, and Tool holds only an exe. The
            // Variable sites repeat these through %SETUP_COMMON_SITES% paths.
            Configure(Site("Server", "DefaultAppPool", "http/*:8081:", "SessoesService.asmx", "bin/MedicineOneServer.dll") + Site("Tool", "CorePool", "http/*:8082:", "Tool.exe") +
                SiteUnderVariable("VariableServer", "DefaultAppPool", "http/*:8083:", "SessoesService.asmx", "bin/MedicineOneServer.dll") + SiteUnderVariable("VariableApi", "CorePool", "http/*:8084:", "MedicineOne.API.exe"));

            var website = tool.GetMedicineOneServerWebsiteByName("Server");

            Assert.Equal(dllVersion, website.Version);
            Assert.Equal("DefaultAppPool", website.ApplicationPool);
            Assert.Equal("Server", website.SiteName);
            // DefaultAppPool's v4.0 runtime maps to NetFrameworkV4.
            Assert.Equal(ManagedRuntimeVersion.NetFrameworkV4, website.ManagedRuntimeVersion);
            Assert.Equal(Path.Combine(Folder, "Server"), website.Path);
            // With a single any-address binding and no host, the address uses localhost and the
            // binding's port.
            Assert.Equal("http://localhost:8081/", website.Address);
            var binding = Assert.Single(website.Bindings);
            Assert.Equal(BindingType.http, binding.Type);
            Assert.Equal(8081, binding.Port);
            Assert.Null(tool.GetMedicineOneServerWebsiteByName("Unknown"));
            // A site lacking the server markers is not returned by the server lookup, even though
            // the site exists.
            Assert.Null(tool.GetMedicineOneServerWebsiteByName("Tool"));
            // CorePool's empty runtime maps to NetCore.
            Assert.Equal(ManagedRuntimeVersion.NetCore, tool.GetWebsiteByNameAndFilename("Tool", "*.exe").ManagedRuntimeVersion);
            Assert.Equal(dllVersion, tool.GetMedicineOneServerWebsiteByName("VariableServer").Version);
            Assert.Equal("VariableApi", tool.GetMedicineOneAPIWebsiteByName("VariableApi").SiteName);
        }

        [Fact]
        public void GetByAddressFindsTheSiteBoundToThatPort()
        {
            Configure(Site("Identity", "CorePool", "http/*:5001:", "MedicineOneIdentity.STS.Identity.exe") + Site("Legacy", "DefaultAppPool", "https/*:5002:", "MedicineOneLegacyServices.svc", "bin/MedicineOne.LegacyServices.dll") +
                SiteUnderVariable("VariableLegacy", "DefaultAppPool", "http/*:5003:", "MedicineOneLegacyServices.svc", "bin/MedicineOne.LegacyServices.dll"));

            Assert.Equal("Identity", tool.GetMedicineOneIdentityByAddress("http://localhost:5001").SiteName);
            // Port 5002 belongs to the legacy site, so the identity lookup at that address finds
            // nothing.
            Assert.Null(tool.GetMedicineOneIdentityByAddress("http://localhost:5002"));
            Assert.Equal(dllVersion, tool.GetMedicineOneLegacyServiceByAddress("https://127.0.0.1:5002/").Version);
            Assert.Equal("VariableLegacy", tool.GetMedicineOneLegacyServiceByAddress("http://localhost:5003").SiteName);
        }

        [Fact]
        public void ListsHoldTheSitesWithTheProductMarkers()
        {
            Configure(Site("Api1", "CorePool", "http/*:6001:", "MedicineOneAPI.API.exe") + Site("Api2", "CorePool", "http/*:6002:", "MedicineOne.API.exe") +
                Site("Identity", "CorePool", "http/*:6003:", "MedicineOneIdentity.exe") + Site("Legacy", "DefaultAppPool", "http/*:6004:", "MedicineOneLegacyServices.svc", "bin/MedicineOne.LegacyServices.dll") +
                Site("LegacyWithoutVersion", "DefaultAppPool", "http/*:6005:", "MedicineOneLegacyServices.svc") +
                SiteUnderVariable("VariableLegacy", "DefaultAppPool", "http/*:6006:", "MedicineOneLegacyServices.svc", "bin/MedicineOne.LegacyServices.dll"));

            // Only Api1 and Api2 hold an API exe; Identity's exe has another name.
            Assert.Equal(new[] { "Api1", "Api2" }, tool.ListMedicineOneAPIWebsites().Select(x => x.SiteName));
            // LegacyWithoutVersion has the .svc marker but no bin dll, and it is left out of the
            // legacy list.
            Assert.Equal(new[] { "Legacy", "VariableLegacy" }, tool.ListMedicineOneLegacyServicesWebsites().Select(x => x.SiteName));
            // Listing by *.exe returns every site holding any exe, in configuration order.
            Assert.Equal(new[] { "Api1", "Api2", "Identity" }, tool.ListWebsitesByFilename("*.exe").Select(x => x.SiteName));
        }

        [Fact]
        public void ConnectionStringsAreReadFromTheSitesConfigurationFiles()
        {
            // Server has no appsettings.json, so its string comes from the web.config written
            // below. Bare's appsettings.json has an empty ConnectionStrings section.
            Configure(Site("Api", "CorePool", "http/*:7001:", "appsettings.json") + Site("Server", "DefaultAppPool", "http/*:7002:") + Site("Bare", "CorePool", "http/*:7003:") +
                SiteUnderVariable("VariableApi", "CorePool", "http/*:7004:", "appsettings.json"));
            Write("Server/web.config", "<configuration><connectionStrings><add name=\"MedicineOneConnectionString\" connectionString=\"Server=legacy\" /></connectionStrings></configuration>");
            Write("Bare/appsettings.json", "{ \"ConnectionStrings\": { } }");

            Assert.Equal("Server=api", tool.GetMedicineOneConnectionStringFromMedicineOneAPIWebsite("Api"));
            // The identity string is read from the same appsettings.json as the API one, under its
            // own key.
            Assert.Equal("Server=identity", tool.GetMedicineOneIdentityConnectionString("Api"));
            Assert.Equal("Server=legacy", tool.GetMedicineOneConnectionStringFromMedicineOneServerWebsite("Server"));
            // A missing key gives null rather than an exception.
            Assert.Null(tool.GetMedicineOneConnectionStringFromMedicineOneAPIWebsite("Bare"));
            Assert.Equal("Server=api", tool.GetMedicineOneConnectionStringFromMedicineOneAPIWebsite("VariableApi"));
        }

        [Fact]
        public void IsNetCoreHostingModuleInstalledLooksForTheModule()
        {
            // Only the presence of AspNetCoreModuleV2 among the modules decides the answer.
            Configure("", "<add name=\"StaticFileModule\" /><add name=\"AspNetCoreModuleV2\" />");
            Assert.True(tool.IsNetCoreHostingModuleInstalled());

            Configure("", "<add name=\"StaticFileModule\" />");
            Assert.False(tool.IsNetCoreHostingModuleInstalled());
        }

        [Fact]
        public void StopAndStartChangeTheStateOfTheSiteAndItsPool()
        {
            Configure(Site("Api", "CorePool", "http/*:8001:"));

            // Site and pool are stopped by separate calls, and the pool is named by the site.
            tool.StopWebsite("Api");
            tool.StopApplicationPoolByWebsite("Api");
            // A new ServerManager reads the states back from the same configuration file.
            using (var serverManager = new ServerManager())
            {
                Assert.Equal(ObjectState.Stopped, serverManager.Sites.Single(x => x.Name == "Api").State);
                Assert.Equal(ObjectState.Stopped, serverManager.ApplicationPools["CorePool"].State);
            }

            tool.StartWebsite("Api");
            tool.StartApplicationPoolByWebsite("Api");
            using (var serverManager = new ServerManager())
            {
                Assert.Equal(ObjectState.Started, serverManager.Sites.Single(x => x.Name == "Api").State);
                Assert.Equal(ObjectState.Started, serverManager.ApplicationPools["CorePool"].State);
            }

            // An unknown site name throws ArgumentException.
            Assert.Throws<ArgumentException>(() => tool.StartWebsite("Unknown"));
        }

        [Fact]
        public void SetWebsiteToAlwaysRunningSavesThePoolSiteAndLocationSettings()
        {
            Configure(Site("Api", "CorePool", "http/*:8002:"));

            // Even on CorePool, this sets the v4.0 runtime and Integrated pipeline, turns off idle
            // timeout with 00:00:00, enables preload on the site, and adds a location for the site
            // with doAppInitAfterRestart.
            tool.SetWebsiteToAlwaysRunning("Api");

            var pool = Saved("add", "CorePool");
            Assert.Equal("v4.0", (string)pool.Attribute("managedRuntimeVersion"));
            Assert.Equal("Integrated", (string)pool.Attribute("managedPipelineMode"));
            Assert.Equal("AlwaysRunning", (string)pool.Attribute("startMode"));
            Assert.Equal("00:00:00", (string)pool.Element("processModel").Attribute("idleTimeout"));
            Assert.Equal("true", (string)Saved("site", "Api").Element("applicationDefaults").Attribute("preLoadEnabled"));
            var location = XDocument.Load(configuration).Root.Elements("location").Single(x => (string)x.Attribute("path") == "Api");
            Assert.Equal("true", (string)location.Element("system.webServer").Element("applicationInitialization").Attribute("doAppInitAfterRestart"));
        }

        [Fact]
        public void AddressPrefersAnyAddressWithHostThenAnyAddressThenASpecificOne()
        {
            // Host has a specific address, an any-address binding, and an any-address https
            // binding with a host name. Any has a specific binding with a host plus an any-address
            // https binding on port 91. Specific has only a specific address.
            Configure(Site("Host", "CorePool", "http/127.0.0.2:9000: http/*:9001: https/*:9002:www.example.com", "App.exe") +
                Site("Any", "CorePool", "http/127.0.0.2:9000:site.local https/*:91:", "App.exe") + Site("Specific", "CorePool", "http/127.0.0.2:9003:", "App.exe"));

            // The any-address binding with a host wins over the other two, giving its host name
            // and port.
            Assert.Equal("https://www.example.com:9002/", tool.GetWebsiteByNameAndFilename("Host", "*.exe").Address);
            // Without such a binding, the any-address one is used with localhost, and the /app
            // virtual directory becomes the path.
            Assert.Equal("https://localhost:91/app/", tool.GetWebsiteByNameAndFilename("Any", "*.exe").Address);
            // With only a specific address, that address serves as the host.
            Assert.Equal("http://127.0.0.2:9003/", tool.GetWebsiteByNameAndFilename("Specific", "*.exe").Address);
            // Bindings keep their configuration order.
            Assert.Equal(new[] { 9000, 9001, 9002 }, tool.GetWebsiteByNameAndFilename("Host", "*.exe").Bindings.Select(x => x.Port));
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, true)]
        [InlineData(65535, true)]
        [InlineData(65536, false)]
        public void IsPortValidAcceptsOneTo65535(int port, bool valid)
        {
            Assert.Equal(valid, tool.IsPortValid(port));
        }
    }
}
