/*
 * Stand-in for IIS's Microsoft.Web.Administration, which needs IIS and is served by no registry
 * here. It does the configuration system's work on an applicationHost.config file in IIS's own
 * XML layout, whose path comes from the environment variable APPLICATIONHOST_CONFIG. Each
 * ServerManager loads the file; CommitChanges writes back what was changed through it, and
 * disposing without a commit writes nothing. Runtime state (Start and Stop) is recorded in the
 * file at once, as a server acts at once.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly XDocument document = XDocument.Load(ConfigurationPath);

        public SiteCollection Sites => new SiteCollection(Section("system.applicationHost/sites"));

        public ApplicationPoolCollection ApplicationPools => new ApplicationPoolCollection(Section("system.applicationHost/applicationPools"));

        public Configuration GetApplicationHostConfiguration() => new Configuration(document.Root);

        public void CommitChanges() => document.Save(ConfigurationPath);

        public void Dispose()
        {
        }

        private static string ConfigurationPath => Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG");

        private XElement Section(string sectionPath) => Configuration.Child(document.Root, sectionPath);

        /// <summary>
        /// Sets the state on the loaded element and on the same element of the saved file, leaving
        /// the file's other content as it was saved.
        /// </summary>
        internal static void RecordState(XElement element, ObjectState state)
        {
            element.SetAttributeValue("state", state);

            var saved = XDocument.Load(ConfigurationPath);
            var match = saved.Descendants(element.Name).FirstOrDefault(x => x.Parent.Name == element.Parent.Name && (string)x.Attribute("name") == (string)element.Attribute("name"));
            match?.SetAttributeValue("state", state);
            saved.Save(ConfigurationPath);
        }

        internal static ObjectState ReadState(XElement element) => (ObjectState)Enum.Parse(typeof(ObjectState), (string)element.Attribute("state") ?? "Started");
    }

    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }
}
