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

        internal static string ConfigurationPath => Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG");

        private XElement Section(string sectionPath) => Configuration.Child(document.Root, sectionPath);
    }

    /// <summary>
    /// A site or a pool, whose runtime state is recorded in a state attribute; one with none counts
    /// as started, as the server starts what it is given.
    /// </summary>
    public abstract class RuntimeConfigurationElement : ConfigurationElement
    {
        internal RuntimeConfigurationElement(XElement element) : base(element)
        {
        }

        public ObjectState State => (ObjectState)Enum.Parse(typeof(ObjectState), (string)Element.Attribute("state") ?? "Started");

        public ObjectState Start() => Record(ObjectState.Started);

        public ObjectState Stop() => Record(ObjectState.Stopped);

        /// <summary>
        /// Sets the state on the loaded element and on the same element of the saved file at once,
        /// leaving the file's other content as it was saved.
        /// </summary>
        private ObjectState Record(ObjectState state)
        {
            Element.SetAttributeValue("state", state);

            var saved = XDocument.Load(ServerManager.ConfigurationPath);
            var match = saved.Descendants(Element.Name).FirstOrDefault(x => x.Parent.Name == Element.Parent.Name && (string)x.Attribute("name") == (string)Element.Attribute("name"));
            match?.SetAttributeValue("state", state);
            saved.Save(ServerManager.ConfigurationPath);

            return state;
        }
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
