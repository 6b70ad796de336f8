/*
 * Exercises CertificateTool against the local machine's personal store, building each certificate
 * with openssl. Store saves it either through certmgr, which keeps the private key, or through
 * X509Store.Add, which keeps none. Every thumbprint a test stores goes into the added list.
 * Dispose removes those certificates and the Mono key files that hold their moduli, then lets the
 * base class clean up. A thumbprint that no test stores serves as the unknown case for lookups,
 * exports and key access.
 */
using Setup.Common.Certificates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Setup.Common.Tests
{
    /// <summary>
    /// Runs CertificateTool on Mono's LocalMachine\My store; each test removes what it added.
    /// Mono's store keeps no friendly name, so none is checked.
    /// </summary>
    public class CertificateToolTests : TemporaryFolder
    {
        private readonly CertificateTool tool = new CertificateTool();
        /// <summary>
        /// Holds the thumbprints that Dispose removes. Store adds to it, and a test that creates a
        /// certificate through the tool must add the returned thumbprint by hand.
        /// </summary>
        private readonly List<string> added = new List<string>();

        /// <summary>
        /// Makes a PFX protected by "pw" with the given openssl -addext extensions.
        /// </summary>
        private string MakePfx(string name, params string[] extensions)
        {
            var pfx = Path.Combine(Folder, name + ".pfx");

            // Mono's store may lose a key whose D, DP, DQ or InverseQ starts with a zero byte, so
            // such a key is made again.
            RSAParameters key;
            do
            {
                // Each extension becomes its own -addext argument with a trailing space: one
                // extension gives "-addext extendedKeyUsage=clientAuth ", and none adds nothing.
                // The key, pem and pfx files are named after the certificate, so each name must be
                // unique within a test.
                Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {name}.key -out {name}.pem -days 30 -subj /CN={name} " + string.Concat(extensions.Select(x => $"-addext {x} ")), Folder);
                // The PFX is protected by "pw", which every other helper and test uses to open it.
                Run("openssl", $"pkcs12 -export -legacy -in {name}.pem -inkey {name}.key -out {name}.pfx -passout pass:pw", Folder);
                // Exportable is needed so that ExportParameters(true) can read the private values
                // that the loop condition checks.
                key = ((RSA)new X509Certificate2(pfx, "pw", X509KeyStorageFlags.Exportable).PrivateKey).ExportParameters(true);
            }
            while (new[] { key.D, key.DP, key.DQ, key.InverseQ }.Any(x => x[0] == 0));

            return pfx;
        }

        /// <summary>
        /// Stores the PFX with its key through certmgr, or through X509Store.Add, which keeps none.
        /// </summary>
        private string Store(string pfx, bool withKey = true)
        {
            var certificate = new X509Certificate2(pfx, "pw");
            // The thumbprint is recorded before storing, so Dispose still tries to remove it if
            // the storing step throws partway.
            added.Add(certificate.Thumbprint);
            if (withKey)
            {
                // The PFX path is quoted so that a folder containing spaces stays a single
                // argument.
                Run("certmgr", $"-add -c -m -p pw My \"{pfx}\"", Folder);
            }
            else
            {
                using (var store = OpenStore())
                {
                    store.Add(certificate);
                }
            }

            return certificate.Thumbprint;
        }

        private static X509Store OpenStore()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            return store;
        }

        public override void Dispose()
        {
            // The folder is created first, so GetFiles below does not throw when no key file has
            // ever been written there.
            var keyPairs = "/usr/share/.mono/keypairs";
            Directory.CreateDirectory(keyPairs);
            using (var store = OpenStore())
            {
                // ToList fixes the matching certificates before any are removed from the store.
                foreach (var certificate in store.Certificates.Cast<X509Certificate2>().Where(x => added.Contains(x.Thumbprint)).ToList())
                {
                    store.Remove(certificate);

                    // Mono keeps a stored key in its machine key pair folder, under a file that
                    // holds the key's modulus.
                    var modulus = Convert.ToBase64String(((RSA)certificate.PublicKey.Key).ExportParameters(false).Modulus);
                    foreach (var file in Directory.GetFiles(keyPairs).Where(x => File.ReadAllText(x).Contains(modulus)))
                    {
                        File.Delete(file);
                    }
                }
            }

            // Base cleanup runs last, after the store entries and key files are gone.
            base.Dispose();
        }

        [Fact]
        public void CreateCertificateStoresASelfSignedServerCertificate()
        {
            // The tool returns the new thumbprint, which is added by hand so that Dispose removes
            // the certificate.
            var thumbprint = tool.CreateCertificate("Setup test", 2, "Pool");
            added.Add(thumbprint);

            // Expiry must equal today's date plus the two years passed above: created on the 10th
            // of a month, the certificate expires on the 10th two years later.
            Assert.Equal(DateTime.Today.AddYears(2), tool.GetLocalMachineCertificateByThumbprint(thumbprint).ExpirationDate);
            Assert.True(tool.CertificateCanBeUsedForDigitalSignature(thumbprint));
            using (var store = OpenStore())
            {
                var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)[0];
                // There must be exactly one enhanced key usage extension, and its list must hold
                // this OID.
                Assert.Contains(certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<Oid>(), x => x.Value == "1.3.6.1.5.5.7.3.1");
            }
        }

        [Fact]
        public void ExportCertificateWritesAPfxWithTheKey()
        {
            // Stored through certmgr, so the private key is there to be exported.
            var thumbprint = Store(MakePfx("export"));
            var path = Path.Combine(Folder, "exported.pfx");

            tool.ExportCertificate(path, thumbprint, "secret");

            var exported = new X509Certificate2(path, "secret");
            Assert.Equal(thumbprint, exported.Thumbprint);
            Assert.True(exported.HasPrivateKey);

            // Both failures are errors that the cmdlets report without throwing.
            Assert.ThrowsAny<IOException>(() => tool.ExportCertificate(Path.Combine(Folder, "unknown.pfx"), "00112233445566778899AABBCCDDEEFF00112233", "secret"));
            Assert.ThrowsAny<IOException>(() => tool.ExportCertificate(Path.Combine(Folder, "missing", "exported.pfx"), thumbprint, "secret"));
            // The failed export for an unknown thumbprint must leave no file behind.
            Assert.False(File.Exists(Path.Combine(Folder, "unknown.pfx")));
        }

        [Fact]
        public void GetLocalMachineCertificateByThumbprintGivesTheStoredOneOrNull()
        {
            var pfx = MakePfx("lookup");
            var expected = new X509Certificate2(pfx, "pw");
            Store(pfx);

            // Passing the thumbprint in lower case checks that the lookup ignores case.
            var certificate = tool.GetLocalMachineCertificateByThumbprint(expected.Thumbprint.ToLowerInvariant());

            // ExpirationDate maps to NotAfter, CertificateHash to the raw hash bytes, and
            // CertificateHashString to the upper-case thumbprint.
            Assert.Equal(expected.NotAfter, certificate.ExpirationDate);
            Assert.Equal(expected.GetCertHash(), certificate.CertificateHash);
            Assert.Equal(expected.Thumbprint, certificate.CertificateHashString);
            // An unknown thumbprint gives null rather than an exception.
            Assert.Null(tool.GetLocalMachineCertificateByThumbprint("00112233445566778899AABBCCDDEEFF00112233"));
        }

        [Fact]
        public void ListLocalMachineCertificatesHoldsTheStoredOnes()
        {
            var withKey = Store(MakePfx("listed"));
            // Stored without a key; the plain listing must still include it, unlike the SSL
            // listing tested below.
            var withoutKey = Store(MakePfx("keyless"), false);

            var hashes = tool.ListLocalMachineCertificates().Select(x => x.CertificateHashString).ToList();

            Assert.Contains(withKey, hashes);
            Assert.Contains(withoutKey, hashes);
        }

        [Fact]
        public void ListLocalMachineSSLCertificatesHoldsKeyedOnesForServers()
        {
            // Four certificates: one for server and client use, one for client use only, one with
            // no enhanced key usage extension, and one for server use stored without its key.
            var server = Store(MakePfx("server", "extendedKeyUsage=serverAuth,clientAuth"));
            var client = Store(MakePfx("client", "extendedKeyUsage=clientAuth"));
            var anyUsage = Store(MakePfx("any"));
            var keyless = Store(MakePfx("keyless", "extendedKeyUsage=serverAuth"), false);

            var hashes = tool.ListLocalMachineSSLCertificates().Select(x => x.CertificateHashString).ToList();

            // Only the server certificate and the unrestricted one qualify. The client-only and
            // keyless ones are left out.
            Assert.Contains(server, hashes);
            Assert.DoesNotContain(client, hashes);
            Assert.Contains(anyUsage, hashes);
            Assert.DoesNotContain(keyless, hashes);
        }

        [Fact]
        public void CertificateCanBeUsedForDigitalSignatureFollowsTheKeyUsage()
        {
            // A certificate without a keyUsage extension counts as usable for signing, like one
            // naming digitalSignature, while one limited to keyEncipherment does not.
            Assert.True(tool.CertificateCanBeUsedForDigitalSignature(Store(MakePfx("signing", "keyUsage=digitalSignature,keyEncipherment"))));
            Assert.True(tool.CertificateCanBeUsedForDigitalSignature(Store(MakePfx("unrestricted"))));
            Assert.False(tool.CertificateCanBeUsedForDigitalSignature(Store(MakePfx("encipherment", "keyUsage=keyEncipherment"))));
            // An unknown thumbprint surfaces as ArgumentNullException, not as false.
            Assert.Throws<ArgumentNullException>(() => tool.CertificateCanBeUsedForDigitalSignature("00112233445566778899AABBCCDDEEFF00112233"));
        }

        [Fact]
        public void ValidateCertificatePasswordAcceptsTheRightPassword()
        {
            Assert.True(tool.ValidateCertificatePassword(MakePfx("password"), "pw"));
        }

        [Fact]
        public void ImportCertificateWithAWrongPasswordThrowsBeforeStoring()
        {
            var pfx = MakePfx("import");

            // A wrong password must fail with an exception derived from CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => tool.ImportCertificate(pfx, "wrong", "Pool"));

            // Looking up the thumbprint afterwards proves that nothing reached the store.
            Assert.Null(tool.GetLocalMachineCertificateByThumbprint(new X509Certificate2(pfx, "pw").Thumbprint));
        }

        [Fact]
        public void GiveAccessToCertificatePrivateKeysThrowsForAnUnknownThumbprint()
        {
            Assert.Throws<ArgumentNullException>(() => tool.GiveAccessToCertificatePrivateKeys("00112233445566778899AABBCCDDEEFF00112233", "Pool"));
        }
    }
}
