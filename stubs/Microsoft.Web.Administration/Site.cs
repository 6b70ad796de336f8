/*
 * Stand-in for IIS's Microsoft.Web.Administration: sites, their bindings, applications and
 * virtual directories, each one an element under system.applicationHost/sites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Sites are read and written directly on the loaded XML, and a site's getters fall back to
    /// fixed values, ignoring any siteDefaults settings, which IIS would apply to each site.
    /// </summary>
    public class SiteCollection : IEnumerable<Site>
    {
        private readonly XElement sites;

        internal SiteCollection(XElement sites)
        {
            this.sites = sites;
        }

        public Site Add(string name, string protocol, string bindingInformation, string physicalPath)
        {
            return Add(name, new XElement("binding", new XAttribute("protocol", protocol), new XAttribute("bindingInformation", bindingInformation)), physicalPath);
        }

        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash)
        {
            return Add(name, new XElement("binding", new XAttribute("protocol", "https"), new XAttribute("bindingInformation", bindingInformation),
                new XAttribute("certificateHash", BitConverter.ToString(certificateHash).Replace("-", "")), new XAttribute("certificateStoreName", "My")), physicalPath);
        }

        /// <summary>
        /// The new site takes the next id, and its root application takes the pool of
        /// applicationDefaults, as it names no pool of its own.
        /// </summary>
        private Site Add(string name, XElement binding, string physicalPath)
        {
            var id = sites.Elements("site").Select(x => (long?)x.Attribute("id") ?? 0).DefaultIfEmpty().Max() + 1;
            var site = new XElement("site", new XAttribute("name", name), new XAttribute("id", id),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))),
                new XElement("bindings", binding));
            sites.Add(site);

            return new Site(site);
        }

        public IEnumerator<Site> GetEnumerator() => sites.Elements("site").Select(x => new Site(x)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Site : RuntimeConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public string Name => (string)Element.Attribute("name");

        public bool ServerAutoStart
        {
            get => (string)Element.Attribute("serverAutoStart") != "false";
            set => SetAttributeValue("serverAutoStart", value);
        }

        /// <summary>
        /// Bindings and Applications are plain sequences here, not collections that a binding or
        /// application can be added to, as IIS's are.
        /// </summary>
        public IEnumerable<Binding> Bindings => Element.Elements("bindings").Elements("binding").Select(x => new Binding(x));

        public IEnumerable<Application> Applications => Element.Elements("application").Select(x => new Application(x));

        /// <summary>
        /// Unlike IIS, reading this adds an empty applicationDefaults element when the site has
        /// none, and a later CommitChanges saves it.
        /// </summary>
        public ConfigurationElement ApplicationDefaults => new ConfigurationElement(Configuration.Child(Element, "applicationDefaults"));
    }

    /// <summary>
    /// A binding whose bindingInformation is "address:port:host", with * for any address.
    /// </summary>
    public class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element)
        {
        }

        public string Protocol => (string)Element.Attribute("protocol");

        private string Information => (string)Element.Attribute("bindingInformation");

        public string Host => Information.Substring(Information.LastIndexOf(':') + 1);

        public IPEndPoint EndPoint
        {
            get
            {
                var addressAndPort = Information.Substring(0, Information.LastIndexOf(':'));
                var separator = addressAndPort.LastIndexOf(':');
                var address = addressAndPort.Substring(0, separator);
                return new IPEndPoint(address == "*" || address == "" ? IPAddress.Any : IPAddress.Parse(address), int.Parse(addressAndPort.Substring(separator + 1)));
            }
        }

        public byte[] CertificateHash
        {
            get
            {
                var hex = (string)Element.Attribute("certificateHash");
                return hex is null ? null : Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
        }

        public bool IsIPPortHostBinding => Protocol == "http" || Protocol == "https";
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element)
        {
        }

        /// <summary>
        /// An application that names no pool takes the one of its site's applicationDefaults, else
        /// the one of the sites' applicationDefaults.
        /// </summary>
        public string ApplicationPoolName
        {
            get => (string)Element.Attribute("applicationPool")
                ?? (string)Element.Parent.Element("applicationDefaults")?.Attribute("applicationPool")
                ?? (string)Element.Parent.Parent.Element("applicationDefaults")?.Attribute("applicationPool");
            set => SetAttributeValue("applicationPool", value);
        }

        public IEnumerable<VirtualDirectory> VirtualDirectories => Element.Elements("virtualDirectory").Select(x => new VirtualDirectory(x));
    }

    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement element) : base(element)
        {
        }

        public string Path => (string)Element.Attribute("path");

        public string PhysicalPath => (string)Element.Attribute("physicalPath");
    }
}
