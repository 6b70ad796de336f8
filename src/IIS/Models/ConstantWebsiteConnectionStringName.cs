/*
 * Connection string names looked up in appsettings.json under ConnectionStrings or in web.config's
 * connectionStrings element.
 */
namespace Setup.Common.IIS.Models
{
    public static class ConstantWebsiteConnectionStringName
    {
        public static string MedicineOneConnectionStringName { get { return "MedicineOneConnectionString"; } }

        public static string MedicineOneIdentityConnectionStringName { get { return "MedicineOneIdentityConnectionString"; } }
    }
}
