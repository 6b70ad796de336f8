/*
 * Manages certificates in the local machine's personal store. It creates self-signed certificates
 * through PowerShell, imports PFX files, exports by thumbprint, looks certificates up and lists
 * them as Certificate models, checks digital signature usage and PFX passwords, and grants an
 * application pool access to a private key. Creation and import both end with the private
 * GiveAccessToCertificatePrivateKeys, which locates the key file through FindKeyLocation. Lookups
 * by thumbprint take the first match. A missing certificate throws in the access and usage checks,
 * but GetLocalMachineCertificateByThumbprint returns null instead.
 */
using Setup.Common.Certificates.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Setup.Common.Certificates
{
    public class CertificateTool : ICertificateTool
    {
        /// <summary>
        /// Returns false only when the certificate is version 3 or later, has at least one
        /// key-usage extension, and none of those extensions includes DigitalSignature. A
        /// certificate with no key-usage extension, or with an older version, counts as usable. It
        /// throws when no certificate matches.
        /// </summary>
        public bool CertificateCanBeUsedForDigitalSignature(string thumbprint)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                // Without ReadWrite the store is opened read-only, and OpenExistingOnly requires
                // the store to exist already.
                store.Open(OpenFlags.OpenExistingOnly);

                // validOnly is false, so expired or untrusted certificates are still found.
                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                if (certificates.Count == 0)
                {
                    throw new ArgumentNullException("Certificate could not be found in local machine.");
                }

                X509Certificate2 certificate = certificates[0];

                store.Close();

                if (certificate.Version >= 3)
                {
                    // check key usage extentions 
                    var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().ToList();
                    if (keyUsage.Count != 0)
                    {
                        if (!keyUsage.Any(extension => extension.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature)))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Runs New-SelfSignedCertificate with a fixed subject and an exportable 4096-bit RSA key
        /// using SHA256, with key encipherment and digital signature usage, stored in
        /// LocalMachine\My. The certificate expires at midnight of today plus expiresInYears; for
        /// example, 2 gives today's date two years on. It then grants the pool access to the key
        /// and returns the thumbprint.
        /// </summary>
        public string CreateCertificate(string friendlyName, int expiresInYears, string applicationPoolWithAccessToCertificate)
        {
            using (var powerShell = PowerShell.Create())
            {
                powerShell.AddCommand("New-SelfSignedCertificate");
                powerShell.AddParameter("Subject", "CN = GarvaTec");
                powerShell.AddParameter("FriendlyName", friendlyName);
                powerShell.AddParameter("CertStoreLocation", "cert:\\LocalMachine\\My");
                powerShell.AddParameter("KeyUsage", new[] { "KeyEncipherment", "DigitalSignature" });
                powerShell.AddParameter("KeyUsageProperty", "All");
                // Sets the extended key usage extension. Its list includes the server validation
                // OID that ListLocalMachineSSLCertificates looks for, so certificates created here
                // appear in that list.
                powerShell.AddParameter("TextExtension", "2.5.29.37={text}1.3.6.1.5.5.7.3.1, 1.3.6.1.5.5.7.3.2");
                powerShell.AddParameter("KeyExportPolicy", "Exportable");
                powerShell.AddParameter("KeyAlgorithm", "RSA");
                powerShell.AddParameter("KeyLength", "4096");
                powerShell.AddParameter("HashAlgorithm", "SHA256");
                powerShell.AddParameter("NotAfter", DateTime.Today.AddYears(expiresInYears));
                powerShell.AddParameter("Provider", "Microsoft Enhanced RSA and AES Cryptographic Provider");

                // First throws InvalidOperationException if the cmdlet returns no output, so the
                // method fails before any access is granted.
                var result = powerShell.Invoke().First();

                var certificate = result.BaseObject as X509Certificate2;

                GiveAccessToCertificatePrivateKeys(certificate, applicationPoolWithAccessToCertificate);

                return certificate.Thumbprint;
            }
        }

        /// <summary>
        /// AddCommand chains Get-ChildItem for the thumbprint path into Export-PfxCertificate as
        /// one pipeline, writing the certificate to filePath. The password is turned into a
        /// SecureString for the cmdlet's -Password parameter. The output of Invoke is discarded, but
        /// the first error that the cmdlets report without throwing, such as a thumbprint that is
        /// not in the store or a file that cannot be written, is thrown.
        /// </summary>
        public void ExportCertificate(string filePath, string certificateHash, string certificatePassword)
        {
            using (var powerShell = PowerShell.Create())
            {
                powerShell.AddCommand("Get-ChildItem");
                powerShell.AddParameter("-Path", $"cert:\\localMachine\\my\\{certificateHash}");
                powerShell.AddCommand("Export-PfxCertificate");
                powerShell.AddParameter("-FilePath", filePath);
                powerShell.AddParameter("-Password", ConvertToSecureString(certificatePassword));

                powerShell.Invoke();

                if (powerShell.HadErrors)
                {
                    throw powerShell.Streams.Error[0].Exception;
                }
            }
        }

        /// <summary>
        /// Returns null when nothing matches. IssuedTo and IssuedBy are the text that
        /// AsnEncodedData.Format(false) produces from the subject and issuer raw bytes.
        /// </summary>
        public Certificate GetLocalMachineCertificateByThumbprint(string thumbprint)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                if (certificates.Count == 0)
                {
                    return null;
                }

                X509Certificate2 certificate = certificates[0];

                store.Close();

                return new Certificate(new System.Security.Cryptography.AsnEncodedData("CN", certificate.SubjectName.RawData).Format(false),
                    new System.Security.Cryptography.AsnEncodedData("CN", certificate.IssuerName.RawData).Format(false), certificate.NotAfter,
                    certificate.FriendlyName, certificate.GetCertHash(), certificate.GetCertHashString());
            }
        }

        /// <summary>
        /// Resolves the thumbprint to a stored certificate and hands it to the private overload. It
        /// throws when no certificate matches.
        /// </summary>
        public void GiveAccessToCertificatePrivateKeys(string thumbprint, string applicationPoolWithAccessToCertificate)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);

                if (certificates.Count == 0)
                {
                    throw new ArgumentNullException("Certificate could not be found in local machine.");
                }

                X509Certificate2 certificate = certificates[0];

                store.Close();

                GiveAccessToCertificatePrivateKeys(certificate, applicationPoolWithAccessToCertificate);
            }
        }

        /// <summary>
        /// Loads the PFX with MachineKeySet and PersistKeySet, so the private key is kept in the
        /// machine key store beyond the life of this object, and with Exportable, so
        /// ExportCertificate can later write it out. A wrong password throws from the constructor
        /// before anything is stored. The certificate is then added to LocalMachine\My, the pool is
        /// granted key access, and the thumbprint is returned.
        /// </summary>
        public string ImportCertificate(string certificatePath, string certificatePassword, string applicationPoolWithAccessToCertificate)
        {
            var certificate = new X509Certificate2(certificatePath, certificatePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);

                store.Add(certificate);

                store.Close();

                GiveAccessToCertificatePrivateKeys(certificate, applicationPoolWithAccessToCertificate);
            }

            return certificate.Thumbprint;
        }

        /// <summary>
        /// Returns every certificate in the store, whatever its key or usage.
        /// </summary>
        public List<Certificate> ListLocalMachineCertificates()
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.OpenExistingOnly);

                var list = new List<Certificate>();

                var certificates = store.Certificates.GetEnumerator();

                while (certificates.MoveNext())
                {
                    X509Certificate2 certificate = certificates.Current;

                    list.Add(new Certificate(new System.Security.Cryptography.AsnEncodedData("CN", certificate.SubjectName.RawData).Format(false),
                        new System.Security.Cryptography.AsnEncodedData("CN", certificate.IssuerName.RawData).Format(false), certificate.NotAfter, certificate.FriendlyName, certificate.GetCertHash(), certificate.GetCertHashString()));
                }

                return list;
            }
        }

        /// <summary>
        /// Keeps only certificates that have a private key and that either list server validation
        /// among their extended key usages or have no extended key usage extension at all.
        /// </summary>
        public List<Certificate> ListLocalMachineSSLCertificates()
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.OpenExistingOnly);

                var list = new List<Certificate>();

                var certificates = store.Certificates.GetEnumerator();

                while (certificates.MoveNext())
                {
                    X509Certificate2 certificate = certificates.Current;

                    bool foundValidationEnhancedUsageServer = false;
                    //  OID of extended key usage = 2.5.29.37
                    bool extentionEnhancedKeyUsageExists = false;
                    if (certificate.HasPrivateKey)
                    {
                        X509ExtensionEnumerator enumerator = certificate.Extensions.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            X509Extension extention = enumerator.Current;
                            if (extention.Oid.Value == "2.5.29.37")
                            {
                                extentionEnhancedKeyUsageExists = true;
                                var usages = ((X509EnhancedKeyUsageExtension)extention).EnhancedKeyUsages.GetEnumerator();
                                while (usages.MoveNext())
                                {
                                    if (usages.Current.Value == "1.3.6.1.5.5.7.3.1")
                                    {
                                        // OID of validation type (server validation) = 1.3.6.1.5.5.7.3.1
                                        foundValidationEnhancedUsageServer = true;
                                    }
                                }
                            }
                        }

                        // Example: a certificate with a private key and no extended key usage
                        // extension is included. One whose extension lists only other purposes is
                        // left out.
                        if (foundValidationEnhancedUsageServer || !extentionEnhancedKeyUsageExists)
                        {
                            list.Add(new Certificate(new System.Security.Cryptography.AsnEncodedData("CN", certificate.SubjectName.RawData).Format(false),
                                new System.Security.Cryptography.AsnEncodedData("CN", certificate.IssuerName.RawData).Format(false), certificate.NotAfter, certificate.FriendlyName, certificate.GetCertHash(), certificate.GetCertHashString()));
                        }
                    }
                }

                return list;
            }
        }

        public bool ValidateCertificatePassword(string certificatePath, string certificatePassword)
        {
            try
            {
                new X509Certificate2(certificatePath, certificatePassword);
            }
            catch (CryptographicException ex)
            {
                // From https://stackoverflow.com/a/16472104
                // 0x56 FERR_WRONG_PASSWORD
                if ((ex.HResult & 0xFFFF) == 0x56)
                {
                    // Example: an HResult of 0x80070056 masked with 0xFFFF gives 0x56, so the
                    // method returns false. Any other cryptographic error is rethrown, and other
                    // exception types, such as a missing file, propagate unchanged.
                    return false;
                }

                throw;
            }

            return true;
        }

        /// <summary>
        /// Copies the characters one by one into a SecureString for the cmdlet's password
        /// parameter. An empty string gives an empty SecureString.
        /// </summary>
        private SecureString ConvertToSecureString(string password)
        {
            var securePass = new SecureString();
            foreach (char c in password)
            {
                securePass.AppendChar(c);
            }
            return securePass;
        }

        /// <summary>
        /// First looks in the machine key folder under the common application data folder. If the
        /// file is not there, it checks each subfolder of the current user's RSA folder and returns
        /// the first one that holds the file, throwing when none does. It returns the folder, not
        /// the file path.
        /// </summary>
        private string FindKeyLocation(string keyFileName)
        {
            // Local Machine Key container
            string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Microsoft\\Crypto\\RSA\\MachineKeys";
            string[] files = Directory.GetFiles(path, keyFileName);
            if (files.Length == 0)
            {
                // This user's key container
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Microsoft\\Crypto\\RSA\\";
                var paths = Directory.GetDirectories(path);
                if (paths.Length != 0)
                {
                    foreach (string dir in paths)
                    {
                        files = Directory.GetFiles(dir, keyFileName);
                        if (files.Length != 0)
                        {
                            return dir;
                        }
                    }
                }
                throw new Exception("Private key exists but is not accessible");
            }

            return path;
        }

        /// <summary>
        /// Acts only when the private key is an RSACryptoServiceProvider; for any other key type
        /// nothing is granted and no error is raised. The key file path is the located folder plus
        /// the unique container name. A full-control allow rule for "IIS AppPool\&lt;user&gt;" is
        /// added to the file's existing rules.
        /// </summary>
        private void GiveAccessToCertificatePrivateKeys(X509Certificate2 cert, string user)
        {
            var rsa = cert.PrivateKey as RSACryptoServiceProvider;
            if (rsa != null)
            {
                string keyFilePath = FindKeyLocation(rsa.CspKeyContainerInfo.UniqueKeyContainerName) + "\\" +
                                rsa.CspKeyContainerInfo.UniqueKeyContainerName;

                var file = new FileInfo(keyFilePath);
                var fileSecurity = file.GetAccessControl();
                var account = new System.Security.Principal.NTAccount("IIS AppPool\\" + user);
                fileSecurity.AddAccessRule(new FileSystemAccessRule(
                    account,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
                file.SetAccessControl(fileSecurity);
            }
        }
    }
}
