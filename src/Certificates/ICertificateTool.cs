/*
 * The contract for local machine certificate work implemented by CertificateTool: creating,
 * importing and exporting certificates, looking them up by thumbprint, listing all or only
 * server-usable ones, checking signature usage and PFX passwords, and granting an application pool
 * access to a private key. The create and import methods return the thumbprint of the stored
 * certificate.
 */
using Setup.Common.Certificates.Models;

using System.Collections.Generic;

namespace Setup.Common.Certificates
{
    public interface ICertificateTool
    {
        bool CertificateCanBeUsedForDigitalSignature(string thumbprint);

        string CreateCertificate(string friendlyName, int expiresInYears, string applicationPoolWithAccessToCertificate);

        void ExportCertificate(string filePath, string certificateHash, string certificatePassword);

        Certificate GetLocalMachineCertificateByThumbprint(string thumbprint);

        void GiveAccessToCertificatePrivateKeys(string thumbprint, string applicationPoolWithAccessToCertificate);

        string ImportCertificate(string certificatePath, string certificatePassword, string applicationPoolWithAccessToCertificate);

        List<Certificate> ListLocalMachineCertificates();

        List<Certificate> ListLocalMachineSSLCertificates();

        bool ValidateCertificatePassword(string certificatePath, string certificatePassword);
    }
}
