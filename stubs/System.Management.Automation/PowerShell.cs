/*
 * Stand-in for Windows PowerShell's hosting API (System.Management.Automation), whose certificate
 * cmdlets this machine lacks. It holds what CertificateTool calls: Create, AddCommand, AddParameter,
 * Invoke, HadErrors, Streams.Error and Dispose. Invoke runs the added commands as one pipeline, each
 * one's output going to the next, and does the real work of New-SelfSignedCertificate, Get-ChildItem
 * on the cert: drive and Export-PfxCertificate on the machine's certificate stores; any other
 * command throws. A path with no certificate and a file that cannot be written are non-terminating
 * errors: Invoke does not throw them but adds them to Streams.Error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

using Mono.Security.X509;
using Mono.Security.X509.Extensions;

using X509Store = System.Security.Cryptography.X509Certificates.X509Store;

namespace System.Management.Automation
{
    public sealed class PowerShell : IDisposable
    {
        private readonly List<KeyValuePair<string, Dictionary<string, object>>> commands = new List<KeyValuePair<string, Dictionary<string, object>>>();

        private PowerShell()
        {
        }

        public static PowerShell Create() => new PowerShell();

        public PSDataStreams Streams { get; } = new PSDataStreams();

        public bool HadErrors => Streams.Error.Count > 0;

        public PowerShell AddCommand(string cmdlet)
        {
            commands.Add(new KeyValuePair<string, Dictionary<string, object>>(cmdlet, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)));
            return this;
        }

        /// <summary>
        /// Adds the parameter to the last added command; a leading '-' is dropped from the name.
        /// </summary>
        public PowerShell AddParameter(string parameterName, object value)
        {
            commands.Last().Value[parameterName.TrimStart('-')] = value;
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            IEnumerable<object> pipeline = new object[0];
            foreach (var command in commands)
            {
                pipeline = Run(command.Key, command.Value, pipeline.ToList()).ToList();
            }

            return new Collection<PSObject>(pipeline.Select(x => new PSObject(x)).ToList());
        }

        public void Dispose()
        {
        }

        private IEnumerable<object> Run(string name, Dictionary<string, object> parameters, List<object> input)
        {
            switch (name.ToLowerInvariant())
            {
                case "new-selfsignedcertificate":
                    return new[] { NewSelfSignedCertificate(parameters) };
                case "get-childitem":
                    var certificates = GetCertificates((string)parameters["Path"]);
                    if (certificates.Count == 0)
                    {
                        Streams.Error.Add(new ErrorRecord(new FileNotFoundException($"No certificate is at the path '{parameters["Path"]}'.")));
                    }
                    return certificates;
                case "export-pfxcertificate":
                    return input.Cast<X509Certificate2>().Select(x => ExportPfxCertificate(x, (string)parameters["FilePath"], (SecureString)parameters["Password"])).Where(x => x != null).ToList();
                default:
                    throw new InvalidOperationException($"The term '{name}' is not recognized as the name of a cmdlet.");
            }
        }

        /// <summary>
        /// Makes an RSA key and a certificate signed with it, adds the certificate to the store
        /// named by CertStoreLocation, and gives the certificate as that store then holds it. Mono's
        /// store keeps neither a private key nor a friendly name, so neither comes back from it.
        /// </summary>
        private static X509Certificate2 NewSelfSignedCertificate(Dictionary<string, object> parameters)
        {
            var key = new RSACryptoServiceProvider(Convert.ToInt32(parameters["KeyLength"]));
            var subject = Regex.Replace((string)parameters["Subject"], @"\s*([=,])\s*", "$1");
            var builder = new X509CertificateBuilder(3)
            {
                SerialNumber = Guid.NewGuid().ToByteArray(),
                IssuerName = subject,
                SubjectName = subject,
                NotBefore = DateTime.Now,
                NotAfter = (DateTime)parameters["NotAfter"],
                SubjectPublicKey = key,
                Hash = (string)parameters["HashAlgorithm"],
            };

            var keyUsage = new KeyUsageExtension();
            foreach (var usage in Strings(parameters["KeyUsage"]))
            {
                keyUsage.KeyUsage |= (KeyUsages)Enum.Parse(typeof(KeyUsages), usage, true);
            }
            builder.Extensions.Add(keyUsage);

            // A text extension is written as OID={text}VALUE; only the enhanced key usage one,
            // 2.5.29.37, whose value is a list of purpose OIDs, is known here.
            foreach (var extension in Strings(parameters["TextExtension"]))
            {
                var parts = extension.Split(new[] { "={text}" }, StringSplitOptions.None);
                if (parts[0] != "2.5.29.37")
                {
                    throw new NotSupportedException($"Text extension {parts[0]} is not supported.");
                }

                var enhancedKeyUsage = new ExtendedKeyUsageExtension();
                enhancedKeyUsage.KeyPurpose.AddRange(parts[1].Split(',').Select(x => x.Trim()).ToArray());
                builder.Extensions.Add(enhancedKeyUsage);
            }

            var certificate = new X509Certificate2(builder.Sign(key));
            using (var store = OpenStore((string)parameters["CertStoreLocation"], OpenFlags.ReadWrite))
            {
                store.Add(certificate);
            }

            return GetCertificates((string)parameters["CertStoreLocation"] + "\\" + certificate.Thumbprint).First();
        }

        /// <summary>
        /// Lists a path cert:\LOCATION\STORE\THUMBPRINT, in any letter case: the certificate with
        /// that thumbprint, or none.
        /// </summary>
        private static List<X509Certificate2> GetCertificates(string path)
        {
            var thumbprint = path.Split('\\').Last();
            using (var store = OpenStore(path.Substring(0, path.Length - thumbprint.Length - 1), OpenFlags.ReadOnly))
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().ToList();
            }
        }

        /// <summary>
        /// Opens the store that a path cert:\LOCATION\STORE names.
        /// </summary>
        private static X509Store OpenStore(string path, OpenFlags flags)
        {
            var parts = path.Split('\\');
            var store = new X509Store((StoreName)Enum.Parse(typeof(StoreName), parts[2], true), (StoreLocation)Enum.Parse(typeof(StoreLocation), parts[1], true));
            store.Open(flags);
            return store;
        }

        private FileInfo ExportPfxCertificate(X509Certificate2 certificate, string filePath, SecureString password)
        {
            try
            {
                File.WriteAllBytes(filePath, certificate.Export(X509ContentType.Pfx, password));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Streams.Error.Add(new ErrorRecord(exception));
                return null;
            }

            return new FileInfo(filePath);
        }

        private static IEnumerable<string> Strings(object value) => value as string[] ?? new[] { (string)value };
    }

    public class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; }
    }
}
