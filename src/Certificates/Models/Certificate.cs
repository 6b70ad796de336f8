/*
 * An immutable summary of a certificate returned by CertificateTool lookups: the subject and
 * issuer text, the expiry date (NotAfter), the friendly name, and the hash as both raw bytes and a
 * hex string.
 */
using System;

namespace Setup.Common.Certificates.Models
{
    public class Certificate
    {
        public Certificate(string issuedTo, string issuedBy, DateTime expirationDate, string friendlyName, byte[] certificateHash, string certificateHashString)
        {
            IssuedTo = issuedTo;
            IssuedBy = issuedBy;
            ExpirationDate = expirationDate;
            FriendlyName = friendlyName;
            CertificateHash = certificateHash;
            CertificateHashString = certificateHashString;
        }

        public string IssuedTo { get; }

        public string IssuedBy { get; }

        public DateTime ExpirationDate { get; }

        public string FriendlyName { get; }

        /// <summary>
        /// Returns the same array that was passed to the constructor, not a copy.
        /// </summary>
        public byte[] CertificateHash { get; }

        public string CertificateHashString { get; }
    }
}
