/*
 * Paths, relative to a virtual directory's folder, of the assemblies whose file version is
 * reported when the marker file carries no usable version.
 */
namespace Setup.Common.IIS.Models
{
    public static class ConstantWebsiteVersionFile
    {
        public static string MedicineOneLegacyServicesVersionFile { get { return "bin\\MedicineOne.LegacyServices.dll"; } }

        public static string MedicineOneServerVersionFile { get { return "bin\\MedicineOneServer.dll"; } }
    }
}
