/*
 * Names the marker files whose presence in a site's folder shows which product app it hosts.
 */
using System.Collections.Generic;

namespace Setup.Common.IIS.Models
{
    public static class ConstantWebsiteUniqueFile
    {
        public static string MedicineOneServerUniqueFile { get { return "SessoesService.asmx"; } }

        /// <summary>
        /// The list getters build a new list on every call, so callers cannot change the shared
        /// values. The names are tried in the order given.
        /// </summary>
        public static List<string> MedicineOneAPIUniqueFile { get { return new List<string> { "MedicineOneAPI.API.exe", "MedicineOne.API.exe" }; } }

        public static string MedicineOneLegacyServicesUniqueFile { get { return "MedicineOneLegacyServices.svc"; } }

        public static List<string> MedicineOneIdentityUniqueFile { get { return new List<string> { "MedicineOneIdentity.exe", "MedicineOneIdentity.STS.Identity.exe" }; } }
    }
}
