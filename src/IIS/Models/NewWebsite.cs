/*
 * Immutable input for CreateWebsite: pool name, site name, binding, runtime version for a newly
 * created pool, and the physical path.
 */
namespace Setup.Common.IIS.Models
{
    public class NewWebsite
    {
        /// <summary>
        /// Nothing is checked here, so a null binding fails later, when CreateWebsite reads it.
        /// </summary>
        public NewWebsite(string applicationPool, string siteName, Binding binding, ManagedRuntimeVersion managedRuntimeVersion, string path)
        {
            ApplicationPool = applicationPool;
            SiteName = siteName;
            Binding = binding;
            ManagedRuntimeVersion = managedRuntimeVersion;
            Path = path;
        }

        public string ApplicationPool { get; private set; }

        public string SiteName { get; private set; }

        public Binding Binding { get; private set; }

        public ManagedRuntimeVersion ManagedRuntimeVersion { get; private set; }

        public string Path { get; private set; }
    }
}
