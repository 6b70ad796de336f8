/*
 * Holds one site binding as protocol type, host name, IP address text, port and certificate hash.
 * The internal constructor turns a server binding's protocol and endpoint into these values, while
 * the public one takes them as given for creating a site.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Setup.Common.IIS.Models
{
    public class Binding
    {
        internal Binding(string protocol, string host, IPEndPoint endPoint, byte[] certificateHash)
        {
            SetBindingType(protocol);
            HostName = host;
            Port = endPoint.Port;
            // The address is stored as text, which CreateWebsite compares with the any-address
            // text to choose the wildcard.
            IPAddress = endPoint.Address.ToString();
            CertificateHash = certificateHash;
        }

        public Binding(BindingType type, string hostName, string ipAddress, int port, byte[] certificateHash)
        {
            Type = type;
            HostName = hostName;
            IPAddress = ipAddress;
            Port = port;
            CertificateHash = certificateHash;
        }

        /// <summary>
        /// Only the exact lower-case strings http and https are accepted; anything else throws
        /// ArgumentException.
        /// </summary>
        private void SetBindingType(string protocol)
        {
            if (protocol == "http")
            {
                Type = BindingType.http;
            }
            else if (protocol == "https")
            {
                Type = BindingType.https;
            }
            else
            {
                throw new ArgumentException("protocol value must be http or https");
            }
        }

        public BindingType Type { get; private set; }

        public string HostName { get; private set; }

        public virtual string IPAddress { get; private set; }

        public int Port { get; private set; }

        public byte[] CertificateHash { get; private set; }
    }
}
