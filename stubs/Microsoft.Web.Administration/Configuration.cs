/*
 * Stand-in for IIS's Microsoft.Web.Administration: the generic configuration objects, each one an
 * element of the loaded applicationHost.config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Configuration
    {
        private readonly XElement root;

        internal Configuration(XElement root)
        {
            this.root = root;
        }

        public ConfigurationSection GetSection(string sectionPath) => new ConfigurationSection(Child(root, sectionPath));

        /// <summary>
        /// Opens the section under the location tag whose path is locationPath, as a site's own
        /// settings are kept; the tag is added when it is missing.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            var location = root.Elements("location").FirstOrDefault(x => (string)x.Attribute("path") == locationPath);
            if (location is null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                root.Add(location);
            }

            return new ConfigurationSection(Child(location, sectionPath));
        }

        /// <summary>
        /// Walks a path such as system.webServer/modules from the element, adding missing elements.
        /// </summary>
        internal static XElement Child(XElement element, string path)
        {
            foreach (var name in path.Split('/'))
            {
                var child = element.Element(name);
                if (child is null)
                {
                    child = new XElement(name);
                    element.Add(child);
                }

                element = child;
            }

            return element;
        }
    }

    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        public IDictionary<string, string> RawAttributes => Element.Attributes().ToDictionary(x => x.Name.LocalName, x => x.Value);

        public object this[string attributeName]
        {
            get => (string)Element.Attribute(attributeName);
            set => SetAttributeValue(attributeName, value);
        }

        /// <summary>
        /// Writes the value as the configuration file spells it: true and false in lower case,
        /// enums by name and time spans as hh:mm:ss.
        /// </summary>
        public void SetAttributeValue(string attributeName, object value)
        {
            Element.SetAttributeValue(attributeName, value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(Element);
    }

    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element) : base(element)
        {
        }

        public IEnumerator<ConfigurationElement> GetEnumerator() => Element.Elements("add").Select(x => new ConfigurationElement(x)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
