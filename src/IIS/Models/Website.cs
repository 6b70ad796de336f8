/*
 * Builds a read-only snapshot of one deployed web application from web server configuration
 * objects: the pool name, the site name, the site's IP/port/host bindings, the pool runtime mapped
 * to an enum, the physical folder, a browsable URL and a version supplied by the caller. The
 * constructor does all the work. It filters the bindings once and passes that same list to both
 * SetBindings and GetAddress, so Bindings and Address always describe the same set. An
 * unrecognised runtime string makes construction throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Microsoft.Web.Administration;

using Site = Microsoft.Web.Administration.Site;

namespace Setup.Common.IIS.Models
{
    public class Website
    {
        public Website(ApplicationPool applicationPool, Site site, VirtualDirectory virtualDirectory, string version)
        {
            ApplicationPool = applicationPool.Name;
            SiteName = site.Name;

            // Only IP/port/host bindings are kept, so no other binding ever reaches Bindings or
            // the address choice.
            var bindings = site.Bindings.Where(x => x.IsIPPortHostBinding).ToList();

            SetBindings(bindings);
            SetManagedRuntimeVersion(applicationPool.ManagedRuntimeVersion);

            Path = virtualDirectory.PhysicalPath;
            // virtualDirectory.Path is the virtual path that is appended after the host and port.
            Address = GetAddress(bindings, virtualDirectory.Path);

            Version = version;
        }

        /// <summary>
        /// Filled only by the constructor. It starts as an empty list, so a site with no matching
        /// bindings yields an empty list rather than null.
        /// </summary>
        public List<Binding> Bindings { get; private set; } = new List<Binding>();

        public string ApplicationPool { get; private set; }

        public string SiteName { get; private set; }

        public ManagedRuntimeVersion ManagedRuntimeVersion { get; private set; }

        public string Path { get; private set; }

        public string Address { get; private set; }

        public string Version { get; }

        private void SetBindings(List<Microsoft.Web.Administration.Binding> bindings)
        {
            foreach (var binding in bindings)
            {
                // Each server binding becomes a new Binding built from its protocol, host,
                // endpoint and certificate hash.
                Bindings.Add(new Binding(binding.Protocol, binding.Host, binding.EndPoint, binding.CertificateHash));
            }
        }

        private void SetManagedRuntimeVersion(string managedRuntimeVersion)
        {
            // An empty string maps to NetCore and "v4.0" maps to NetFrameworkV4. Any other value,
            // such as "v2.0", throws ArgumentException and aborts construction.
            if (managedRuntimeVersion == "")
            {
                ManagedRuntimeVersion = ManagedRuntimeVersion.NetCore;
            }
            else if (managedRuntimeVersion == "v4.0")
            {
                ManagedRuntimeVersion = ManagedRuntimeVersion.NetFrameworkV4;
            }
            else
            {
                throw new ArgumentException("managedRuntimeVersion value must be empty or v.4.0");
            }
        }

        private string GetAddress(List<Microsoft.Web.Administration.Binding> bindings, string path)
        {
            var mainBinding = GetMainBinding(bindings);

            var address = string.Empty;
            var bindingAddress = mainBinding == null ? string.Empty : $"{mainBinding.Protocol}://{(string.IsNullOrEmpty(mainBinding.Host) ? IPAddress.Any.Equals(mainBinding.EndPoint.Address) ? "localhost" : mainBinding.EndPoint.Address.ToString() : mainBinding.Host)}:{mainBinding.EndPoint.Port}/";

            // bindingAddress is empty only when no binding was chosen, and Address then stays
            // empty.
            if (bindings.Any() && !string.IsNullOrEmpty(bindingAddress))
            {
                address = bindingAddress.TrimEnd('/') + path;

                if (!address.EndsWith("/"))
                {
                    address += "/";
                }
            }

            return address;
        }

        /// <summary>
        /// Picks the binding used for Address in a fixed priority: any address with a host name,
        /// then any address without one, then a specific address with a host name, then a specific
        /// address without one. Within each tier the first binding in list order wins. It returns
        /// null only for an empty list.
        /// </summary>
        private Microsoft.Web.Administration.Binding GetMainBinding(List<Microsoft.Web.Administration.Binding> bindings)
        {
            var ipAnyWithHostName = bindings.FirstOrDefault(x => x.EndPoint.Address.Equals(IPAddress.Any) && !string.IsNullOrEmpty(x.Host));

            if (ipAnyWithHostName != null)
            {
                return ipAnyWithHostName;
            }

            var ipAnyWithoutHostName = bindings.FirstOrDefault(x => x.EndPoint.Address.Equals(IPAddress.Any) && string.IsNullOrEmpty(x.Host));

            if (ipAnyWithoutHostName != null)
            {
                return ipAnyWithoutHostName;
            }

            var ipSpecificatedWithHostName = bindings.FirstOrDefault(x => !x.EndPoint.Address.Equals(IPAddress.Any) && !string.IsNullOrEmpty(x.Host));

            if (ipSpecificatedWithHostName != null)
            {
                return ipSpecificatedWithHostName;
            }

            var ipSpecificatedWithoutHostName = bindings.FirstOrDefault(x => !x.EndPoint.Address.Equals(IPAddress.Any) && string.IsNullOrEmpty(x.Host));

            if (ipSpecificatedWithoutHostName != null)
            {
                return ipSpecificatedWithoutHostName;
            }

            return null;
        }
    }
}
