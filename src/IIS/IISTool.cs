/*
 * Manages web sites and application pools on the local web server through ServerManager, and finds
 * installed product apps by looking for marker files in each site's virtual directories. Every
 * public method opens its own ServerManager, so calls share no state, and changes are saved only
 * where CommitChanges is called. The lookups by name, by address and over all sites follow one
 * pattern: pick the sites, walk their applications and virtual directories, test for marker files,
 * then read a file version into a Website. Connection string lookups find the first virtual
 * directory that holds the config file and choose a JSON or XML reader from its extension.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Web.Administration;
using Setup.Common.IIS.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace Setup.Common.IIS
{
    public class IISTool : IIISTool
    {
        /// <summary>
        /// A pool is created only when no pool with that name exists. An existing pool is reused as
        /// it is, runtime version included. The site, the pool and the autostart flags all reach
        /// the server together in the single CommitChanges at the end.
        /// </summary>
        public void CreateWebsite(NewWebsite website)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                ApplicationPool applicationPool = serverManager.ApplicationPools[website.ApplicationPool];
                if (applicationPool is null)
                {
                    applicationPool = serverManager.ApplicationPools.Add(website.ApplicationPool);
                    applicationPool.AutoStart = true;

                    // NetCore clears the managed runtime version and NetFrameworkV4 sets v4.0. Any other value
                    // keeps the version the new pool was created with.
                    if (website.ManagedRuntimeVersion == ManagedRuntimeVersion.NetCore)
                    {
                        applicationPool.ManagedRuntimeVersion = "";
                    }
                    else if (website.ManagedRuntimeVersion == ManagedRuntimeVersion.NetFrameworkV4)
                    {
                        applicationPool.ManagedRuntimeVersion = "v4.0";
                    }
                }

                Site site = null;
                var bindingInformation = string.Format("{0}:{1}:{2}", IPAddress.Any.ToString().Equals(website.Binding.IPAddress) ? "*" : website.Binding.IPAddress, website.Binding.Port, website.Binding.HostName);

                if (website.Binding.Type == BindingType.http)
                {
                    // This overload takes the protocol as text, so the enum name http is passed as
                    // is.
                    site = serverManager.Sites.Add(website.SiteName, website.Binding.Type.ToString(), bindingInformation, website.Path);
                }
                else if (website.Binding.Type == BindingType.https)
                {
                    // The https overload takes the certificate hash, so the binding is created
                    // already tied to its certificate.
                    site = serverManager.Sites.Add(website.SiteName, bindingInformation, website.Path, website.Binding.CertificateHash);
                }

                site.ServerAutoStart = true;
                // The new site's first application is moved onto the chosen pool; otherwise it
                // would keep whatever pool the server's application defaults give it.
                site.Applications.First().ApplicationPoolName = applicationPool.Name;
                serverManager.CommitChanges();
            }
        }

        /// <summary>
        /// API installs are recognized by either of two executable names, tried in order, and the
        /// version is read from whichever one is found.
        /// </summary>
        public Website GetMedicineOneAPIWebsiteByName(string websiteName)
        {
            return GetWebsiteByNameAndUniqueFile(websiteName, ConstantWebsiteUniqueFile.MedicineOneAPIUniqueFile);
        }

        /// <summary>
        /// Reads the connection string from the site's appsettings.json; the server variant below
        /// reads the same name from web.config instead.
        /// </summary>
        public string GetMedicineOneConnectionStringFromMedicineOneAPIWebsite(string websiteName)
        {
            return GetWebsiteConnectionString(websiteName, ConstantWebsiteConnectionStringName.MedicineOneConnectionStringName, ConstantWebsiteConfigurationFile.AppSettingsFile);
        }

        public string GetMedicineOneConnectionStringFromMedicineOneServerWebsite(string websiteName)
        {
            return GetWebsiteConnectionString(websiteName, ConstantWebsiteConnectionStringName.MedicineOneConnectionStringName, ConstantWebsiteConfigurationFile.WebConfigFile);
        }

        /// <summary>
        /// Matches the address against the normalized scheme, host and port of each site binding,
        /// then checks for the Identity markers.
        /// </summary>
        public Website GetMedicineOneIdentityByAddress(string address)
        {
            return GetWebsiteByAddress(address, ConstantWebsiteUniqueFile.MedicineOneIdentityUniqueFile);
        }

        public string GetMedicineOneIdentityConnectionString(string websiteName)
        {
            return GetWebsiteConnectionString(websiteName, ConstantWebsiteConnectionStringName.MedicineOneIdentityConnectionStringName, ConstantWebsiteConfigurationFile.AppSettingsFile);
        }

        public Website GetMedicineOneIdentityWebsiteByName(string websiteName)
        {
            return GetWebsiteByNameAndUniqueFile(websiteName, ConstantWebsiteUniqueFile.MedicineOneIdentityUniqueFile);
        }

        /// <summary>
        /// The marker file only shows that the app is installed; the version is read from the dll
        /// under bin.
        /// </summary>
        public Website GetMedicineOneLegacyServiceByAddress(string address)
        {
            return GetWebsiteByAddress(address, new List<string> { ConstantWebsiteUniqueFile.MedicineOneLegacyServicesUniqueFile }, ConstantWebsiteVersionFile.MedicineOneLegacyServicesVersionFile);
        }

        public Website GetMedicineOneLegacyServicesWebsiteByName(string websiteName)
        {
            return GetWebsiteByNameAndUniqueFile(websiteName, ConstantWebsiteUniqueFile.MedicineOneLegacyServicesUniqueFile, ConstantWebsiteVersionFile.MedicineOneLegacyServicesVersionFile);
        }

        public Website GetMedicineOneServerWebsiteByName(string websiteName)
        {
            return GetWebsiteByNameAndUniqueFile(websiteName, ConstantWebsiteUniqueFile.MedicineOneServerUniqueFile, ConstantWebsiteVersionFile.MedicineOneServerVersionFile);
        }

        /// <summary>
        /// The filename is used as a Directory.GetFiles search pattern, so wildcards such as *.exe
        /// work, and the version is read from the first matching file.
        /// </summary>
        public Website GetWebsiteByNameAndFilename(string websiteName, string filename)
        {
            return GetWebsiteByNameAndUniqueFile(websiteName, filename, null, true);
        }

        /// <summary>
        /// Scans the global modules list in the applicationHost configuration for an entry named
        /// aspnetcoremodulev2, compared without regard to case; the first match ends the search.
        /// </summary>
        public bool IsNetCoreHostingModuleInstalled()
        {
            using (ServerManager serverManager = new ServerManager())
            {
                Microsoft.Web.Administration.ConfigurationSection modulesSection = serverManager.GetApplicationHostConfiguration().GetSection("system.webServer/modules");
                Microsoft.Web.Administration.ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();

                foreach (Microsoft.Web.Administration.ConfigurationElement moduleElement in modulesCollection)
                {
                    // RawAttributes gives each attribute's name and value as plain strings, so the
                    // name attribute can be found without knowing the element schema.
                    foreach (KeyValuePair<string, string> item in moduleElement.RawAttributes)
                    {
                        if (item.Key.Equals("name", StringComparison.OrdinalIgnoreCase))
                        {
                            if (item.Value.Equals("aspnetcoremodulev2", StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts 1 through 65535 inclusive. For example, 0 and 65536 fail and 443 passes.
        /// </summary>
        public bool IsPortValid(int port)
        {
            return !(port < 1 || port > IPEndPoint.MaxPort);
        }

        /// <summary>
        /// Each site adds at most one entry; the rules are in ListWebsitesByUniqueFile.
        /// </summary>
        public List<Website> ListMedicineOneAPIWebsites()
        {
            return ListWebsitesByUniqueFile(ConstantWebsiteUniqueFile.MedicineOneAPIUniqueFile);
        }

        public List<Website> ListMedicineOneIdentityWebsites()
        {
            return ListWebsitesByUniqueFile(ConstantWebsiteUniqueFile.MedicineOneIdentityUniqueFile);
        }

        public List<Website> ListMedicineOneLegacyServicesWebsites()
        {
            return ListWebsitesByUniqueFile(ConstantWebsiteUniqueFile.MedicineOneLegacyServicesUniqueFile, ConstantWebsiteVersionFile.MedicineOneLegacyServicesVersionFile);
        }

        public List<Website> ListMedicineOneServerWebsites()
        {
            return ListWebsitesByUniqueFile(ConstantWebsiteUniqueFile.MedicineOneServerUniqueFile, ConstantWebsiteVersionFile.MedicineOneServerVersionFile);
        }

        /// <summary>
        /// Pattern search like GetWebsiteByNameAndFilename, but across every site with an IP, port
        /// and host binding.
        /// </summary>
        public List<Website> ListWebsitesByFilename(string filename)
        {
            return ListWebsitesByUniqueFile(filename, null, true);
        }

        /// <summary>
        /// Throws ArgumentException when no site has exactly that name, as the start and stop
        /// methods below do.
        /// </summary>
        public void SetWebsiteToAlwaysRunning(string websiteName)
        {
            using (var serverManager = new ServerManager())
            {
                var site = serverManager.Sites.FirstOrDefault(x => x.Name == websiteName);
                if (site is null)
                {
                    throw new ArgumentException($@"Could not find website with name ""{websiteName}"" in IIS.", nameof(websiteName));
                }

                // The pool serving the site's first application is forced to v4.0 with the
                // integrated pipeline. It starts with the service, and a zero idle timeout means
                // it never shuts down for idleness.
                var applicationPool = serverManager.ApplicationPools[site.Applications.First().ApplicationPoolName];
                applicationPool.ManagedRuntimeVersion = "v4.0";
                applicationPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
                applicationPool.StartMode = StartMode.AlwaysRunning;
                applicationPool.ProcessModel.IdleTimeout = TimeSpan.Zero;

                // preloadEnabled in the site's application defaults makes its applications load
                // when the pool starts instead of on the first request.
                site.ApplicationDefaults.SetAttributeValue("preLoadEnabled", true);

                // The applicationInitialization section is opened at the site's location path, so
                // doAppInitAfterRestart applies to this site only.
                var applicationInitializationElement = serverManager.GetApplicationHostConfiguration().GetSection("system.webServer/applicationInitialization", websiteName);
                applicationInitializationElement["doAppInitAfterRestart"] = true;

                // Pool and site settings are saved together here; if an earlier step throws, the
                // using block disposes the manager and nothing is written.
                serverManager.CommitChanges();
            }
        }

        /// <summary>
        /// Starts the pool of the site's first application. The state check leaves a pool that is
        /// already started or starting alone, so repeated calls do nothing more.
        /// </summary>
        public void StartApplicationPoolByWebsite(string websiteName)
        {
            using (var serverManager = new ServerManager())
            {
                var site = serverManager.Sites.FirstOrDefault(x => x.Name == websiteName);
                if (site is null)
                {
                    throw new ArgumentException($@"Could not find website with name ""{websiteName}"" in IIS.", nameof(websiteName));
                }

                var applicationPool = serverManager.ApplicationPools[site.Applications.First().ApplicationPoolName];
                if (applicationPool.State != ObjectState.Started && applicationPool.State != ObjectState.Starting)
                {
                    applicationPool.Start();
                }
            }
        }

        /// <summary>
        /// Uses the same guard as the pool method, applied to the site itself: a site that is
        /// started or starting is left as is.
        /// </summary>
        public void StartWebsite(string websiteName)
        {
            using (var serverManager = new ServerManager())
            {
                var site = serverManager.Sites.FirstOrDefault(x => x.Name == websiteName);
                if (site is null)
                {
                    throw new ArgumentException($@"Could not find website with name ""{websiteName}"" in IIS.", nameof(websiteName));
                }

                if (site.State != ObjectState.Started && site.State != ObjectState.Starting)
                {
                    site.Start();
                }
            }
        }

        /// <summary>
        /// Mirrors the start method: a pool that is already stopped or stopping is left as is.
        /// </summary>
        public void StopApplicationPoolByWebsite(string websiteName)
        {
            using (var serverManager = new ServerManager())
            {
                var site = serverManager.Sites.FirstOrDefault(x => x.Name == websiteName);
                if (site is null)
                {
                    throw new ArgumentException($@"Could not find website with name ""{websiteName}"" in IIS.", nameof(websiteName));
                }

                var applicationPool = serverManager.ApplicationPools[site.Applications.First().ApplicationPoolName];
                if (applicationPool.State != ObjectState.Stopped && applicationPool.State != ObjectState.Stopping)
                {
                    applicationPool.Stop();
                }
            }
        }

        /// <summary>
        /// Stops the site itself and leaves its pool running; a site that is stopped or stopping is
        /// left unchanged.
        /// </summary>
        public void StopWebsite(string websiteName)
        {
            using (var serverManager = new ServerManager())
            {
                var site = serverManager.Sites.FirstOrDefault(x => x.Name == websiteName);
                if (site is null)
                {
                    throw new ArgumentException($@"Could not find website with name ""{websiteName}"" in IIS.", nameof(websiteName));
                }

                if (site.State != ObjectState.Stopped && site.State != ObjectState.Stopping)
                {
                    site.Stop();
                }
            }
        }

        /// <summary>
        /// Builds a configuration from the JSON file in the virtual directory's folder and returns
        /// ConnectionStrings:name, or null when that key is absent. The file must exist, which the
        /// caller checks first.
        /// </summary>
        private string GetAppsettingsConnectionString(string connectionStringName, string configurationFilename, VirtualDirectory virtualDirectory)
        {
            var config = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                .SetBasePath(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath))
                .AddJsonFile(configurationFilename)
                .Build();

            return config.GetConnectionString(connectionStringName);
        }

        /// <summary>
        /// Opens web.config as if it were an executable's config file, which gives access to its
        /// connectionStrings section without running the web app.
        /// </summary>
        private string GetWebConfigConnectionString(string connectionStringName, string configurationFilename, VirtualDirectory virtualDirectory)
        {
            var exeConfigFilename = Environment.ExpandEnvironmentVariables(Path.Combine(virtualDirectory.PhysicalPath, configurationFilename));
            var map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = exeConfigFilename;
            System.Configuration.Configuration configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            // A missing entry gives null through the null-conditional operator instead of
            // throwing.
            return configuration.ConnectionStrings.ConnectionStrings[connectionStringName]?.ConnectionString;
        }

        /// <summary>
        /// Wraps the single marker name in a list for the overload below.
        /// </summary>
        private Website GetWebsiteByNameAndUniqueFile(string websiteName, string uniqueFile, string fileToGetVersionFrom = null, bool useSearchLike = false)
        {
            return GetWebsiteByNameAndUniqueFile(websiteName, new List<string> { uniqueFile }, fileToGetVersionFrom, useSearchLike);
        }

        /// <summary>
        /// Searches only the named site and returns the first application and virtual directory, in
        /// server order, that holds any of the markers. Null means there is no such site or no
        /// marker was found.
        /// </summary>
        private Website GetWebsiteByNameAndUniqueFile(string websiteName, List<string> uniqueFiles, string fileToGetVersionFrom = null, bool useSearchLike = false)
        {
            using (var serverManager = new ServerManager())
            {
                var site = serverManager.Sites.FirstOrDefault(x => x.Name == websiteName);
                if (site is null)
                {
                    return null;
                }

                foreach (var application in site.Applications)
                {
                    foreach (var virtualDirectory in application.VirtualDirectories)
                    {
                        foreach (var uniqueFile in uniqueFiles)
                        {
                            var filePath = string.Empty;
                            // Search mode treats the marker as a pattern in the top folder of the
                            // expanded physical path and takes the first hit. If nothing matches,
                            // filePath stays empty, the existence test below fails, and the next
                            // marker is tried.
                            if (useSearchLike)
                            {
                                if (Directory.Exists(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath)))
                                {
                                    var foundFile = Directory.GetFiles(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), uniqueFile).FirstOrDefault();
                                    if (foundFile != null)
                                    {
                                        filePath = foundFile;
                                    }
                                }
                            }
                            else
                            {
                                // Exact mode joins the expanded physical path with the marker name.
                                filePath = Path.Combine(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), uniqueFile);
                            }

                            if (File.Exists(Environment.ExpandEnvironmentVariables(filePath)))
                            {
                                // The version comes from the separate version file when one is
                                // given, and otherwise from the marker file itself.
                                var versionInfo = !string.IsNullOrEmpty(fileToGetVersionFrom) ? FileVersionInfo.GetVersionInfo(Path.Combine(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), fileToGetVersionFrom)) : FileVersionInfo.GetVersionInfo(filePath);
                                // The Website is built while the ServerManager is still open,
                                // because it receives the live pool, site and directory objects.
                                return new Website(serverManager.ApplicationPools[application.ApplicationPoolName], site, virtualDirectory, versionInfo.FileVersion);
                            }
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The first virtual directory that holds the config file decides the result. Later
        /// directories are not checked, even when that value turns out empty.
        /// </summary>
        private string GetWebsiteConnectionString(string websiteName, string connectionStringName, string configurationFilename)
        {
            using (var serverManager = new ServerManager())
            {
                var site = serverManager.Sites.FirstOrDefault(x => x.Name == websiteName);
                if (site is null)
                {
                    return null;
                }

                foreach (var application in site.Applications)
                {
                    foreach (var virtualDirectory in application.VirtualDirectories)
                    {
                        if (File.Exists(Environment.ExpandEnvironmentVariables(Path.Combine(virtualDirectory.PhysicalPath, configurationFilename))))
                        {
                            var configurationFileExtension = Path.GetExtension(configurationFilename);
                            string connectionString;
                            // The extension must match exactly, so only lower-case .json and
                            // .config are accepted; any other extension throws.
                            if (configurationFileExtension == ".json")
                            {
                                connectionString = GetAppsettingsConnectionString(connectionStringName, configurationFilename, virtualDirectory);
                            }
                            else if (configurationFileExtension == ".config")
                            {
                                connectionString = GetWebConfigConnectionString(connectionStringName, configurationFilename, virtualDirectory);
                            }
                            else
                            {
                                throw new ArgumentException("configurationFilename extension must be .json or .config");
                            }

                            // An empty value is returned as null, so callers have only one case to
                            // test.
                            if (string.IsNullOrEmpty(connectionString))
                            {
                                return null;
                            }

                            return connectionString;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps the single marker name in a list for the overload below.
        /// </summary>
        private List<Website> ListWebsitesByUniqueFile(string uniqueFile, string fileToGetVersionFrom = null, bool useSearchLike = false)
        {
            return ListWebsitesByUniqueFile(new List<string> { uniqueFile }, fileToGetVersionFrom, useSearchLike);
        }

        /// <summary>
        /// Collects one Website per site whose first application's first virtual directory holds a
        /// marker. The unconditional breaks after the directory and application loops mean later
        /// directories and applications are never looked at.
        /// </summary>
        private List<Website> ListWebsitesByUniqueFile(List<string> uniqueFiles, string fileToGetVersionFrom = null, bool useSearchLike = false)
        {
            var websites = new List<Website>();
            using (var serverManager = new ServerManager())
            {
                // Filtering sites that listen to ip and port on protocol
                var sites = serverManager.Sites.Where(x => x.Bindings.Any(b => b.IsIPPortHostBinding));

                foreach (var site in sites)
                {
                    foreach (var application in site.Applications)
                    {
                        foreach (var virtualDirectory in application.VirtualDirectories)
                        {
                            // Markers are tried in list order; the first one present adds the site
                            // and ends this loop.
                            foreach (var uniqueFile in uniqueFiles)
                            {
                                var filePath = string.Empty;
                                if (useSearchLike)
                                {
                                    if (Directory.Exists(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath)))
                                    {
                                        var foundFile = Directory.GetFiles(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), uniqueFile).FirstOrDefault();
                                        if (foundFile != null)
                                        {
                                            filePath = foundFile;
                                        }
                                    }
                                }
                                else
                                {
                                    filePath = Path.Combine(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), uniqueFile);
                                }

                                if (File.Exists(Environment.ExpandEnvironmentVariables(filePath)))
                                {
                                    FileVersionInfo versionInfo = null;
                                    if (!string.IsNullOrEmpty(fileToGetVersionFrom))
                                    {
                                        // When a version file is required but missing, the next
                                        // marker is tried. The site is left out if no marker
                                        // yields a version.
                                        if (!File.Exists(Path.Combine(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), fileToGetVersionFrom)))
                                        {
                                            continue;
                                        }

                                        versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), fileToGetVersionFrom));
                                    }
                                    else
                                    {
                                        versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                                    }

                                    websites.Add(new Website(serverManager.ApplicationPools[application.ApplicationPoolName], site, virtualDirectory, versionInfo.FileVersion));
                                    break;
                                }
                            }
                            break;
                        }
                        break;
                    }
                }
            }

            return websites;
        }

        /// <summary>
        /// Returns the first site that has a binding whose normalized form equals the normalized
        /// address, and whose first application's first virtual directory holds a marker with a
        /// readable version. Otherwise returns null.
        /// </summary>
        private Website GetWebsiteByAddress(string address, List<string> uniqueFiles, string fileToGetVersionFrom = null)
        {
            using (var serverManager = new ServerManager())
            {
                foreach (var site in serverManager.Sites)
                {
                    foreach (var binding in site.Bindings)
                    {
                        // Bindings with protocols other than http or https normalize to null and
                        // are skipped.
                        var bindingNormalized = NormalizeAddress(binding);
                        if (bindingNormalized != null && bindingNormalized.Equals(NormalizeAddress(address), StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (var application in site.Applications)
                            {
                                foreach (var virtualDirectory in application.VirtualDirectories)
                                {
                                    foreach (var uniqueFile in uniqueFiles)
                                    {
                                        var filePath = Path.Combine(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), uniqueFile);
                                        if (File.Exists(Environment.ExpandEnvironmentVariables(filePath)))
                                        {
                                            FileVersionInfo versionInfo;
                                            if (!string.IsNullOrEmpty(fileToGetVersionFrom))
                                            {
                                                if (!File.Exists(Path.Combine(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), fileToGetVersionFrom)))
                                                {
                                                    continue;
                                                }

                                                versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), fileToGetVersionFrom));
                                            }
                                            else
                                            {
                                                versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                                            }

                                            return new Website(serverManager.ApplicationPools[application.ApplicationPoolName], site, virtualDirectory, versionInfo.FileVersion);
                                        }
                                    }
                                    break;
                                }
                                break;
                            }
                            // After the first matching binding, the site's other bindings are not
                            // tried. A site without a marker moves the search on to the next site.
                            break;
                        }
                    }
                }
            }

            return null;
        }

        private string NormalizeAddress(string address)
        {
            var uri = new Uri(address);
            var host = uri.Host.ToLower();
            // Uri.Host keeps the brackets of an IPv6 address.
            if (host == "localhost" || host == "127.0.0.1" || host == "[::1]")
            {
                host = "0.0.0.0";
            }
            return $"{uri.Scheme}://{host}:{uri.Port}";
        }

        private string NormalizeAddress(Microsoft.Web.Administration.Binding binding)
        {
            // Make sure the Binding protocol is known
            if (!String.Equals(binding.Protocol, "http", StringComparison.OrdinalIgnoreCase) &&
                !String.Equals(binding.Protocol, "https", StringComparison.OrdinalIgnoreCase))
            {
                // Returning null here means the endpoint of a non-web binding is never read, and
                // the caller treats null as no match.
                return null;
            }

            var host = binding.Host.ToLower();
            if (string.IsNullOrEmpty(host) || host == "localhost" || host == "127.0.0.1" || host == "::1")
            {
                host = "0.0.0.0";
            }

            return $"{binding.Protocol}://{host}:{binding.EndPoint.Port}";
        }
    }
}
