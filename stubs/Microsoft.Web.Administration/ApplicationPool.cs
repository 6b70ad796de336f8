/*
 * Stand-in for IIS's Microsoft.Web.Administration: application pools, each one an add element
 * under system.applicationHost/applicationPools.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Pools are read and written directly on the loaded XML, and the getters fall back to fixed
    /// values, ignoring any applicationPoolDefaults settings, which IIS would apply to each pool.
    /// </summary>
    public class ApplicationPoolCollection
    {
        private readonly XElement pools;

        internal ApplicationPoolCollection(XElement pools)
        {
            this.pools = pools;
        }

        /// <summary>
        /// Null when no pool has that name.
        /// </summary>
        public ApplicationPool this[string name]
        {
            get
            {
                var pool = pools.Elements("add").FirstOrDefault(x => (string)x.Attribute("name") == name);
                return pool is null ? null : new ApplicationPool(pool);
            }
        }

        public ApplicationPool Add(string name)
        {
            var pool = new XElement("add", new XAttribute("name", name));
            pools.Add(pool);
            return new ApplicationPool(pool);
        }
    }

    public class ApplicationPool : RuntimeConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }

        public string Name => (string)Element.Attribute("name");

        public bool AutoStart
        {
            get => (string)Element.Attribute("autoStart") != "false";
            set => SetAttributeValue("autoStart", value);
        }

        /// <summary>
        /// A pool that names no version runs v4.0, the server's default.
        /// </summary>
        public string ManagedRuntimeVersion
        {
            get => (string)Element.Attribute("managedRuntimeVersion") ?? "v4.0";
            set => SetAttributeValue("managedRuntimeVersion", value);
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get => (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), (string)Element.Attribute("managedPipelineMode") ?? "Integrated");
            set => SetAttributeValue("managedPipelineMode", value);
        }

        public StartMode StartMode
        {
            get => (StartMode)Enum.Parse(typeof(StartMode), (string)Element.Attribute("startMode") ?? "OnDemand");
            set => SetAttributeValue("startMode", value);
        }

        /// <summary>
        /// Unlike IIS, reading this adds an empty processModel element when the pool has none, and
        /// a later CommitChanges saves it.
        /// </summary>
        public ApplicationPoolProcessModel ProcessModel => new ApplicationPoolProcessModel(Configuration.Child(Element, "processModel"));
    }

    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element)
        {
        }

        /// <summary>
        /// Twenty minutes when the file names none, the server's default.
        /// </summary>
        public TimeSpan IdleTimeout
        {
            get => TimeSpan.Parse((string)Element.Attribute("idleTimeout") ?? "00:20:00");
            set => SetAttributeValue("idleTimeout", value);
        }
    }

    public enum ManagedPipelineMode
    {
        Integrated,
        Classic
    }

    public enum StartMode
    {
        OnDemand,
        AlwaysRunning
    }
}
