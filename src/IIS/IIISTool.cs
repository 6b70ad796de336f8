/*
 * Declares the IIS operations the installer uses: creating sites, finding them by name, file or
 * address, reading connection strings from them, and starting or stopping sites and their
 * application pools. Single lookups return the Website model, and list calls return List<Website>.
 */
using Setup.Common.IIS.Models;
using System.Collections.Generic;

namespace Setup.Common.IIS
{
    public interface IIISTool
    {
        void CreateWebsite(NewWebsite website);

        Website GetMedicineOneAPIWebsiteByName(string websiteName);

        string GetMedicineOneConnectionStringFromMedicineOneAPIWebsite(string websiteName);

        string GetMedicineOneConnectionStringFromMedicineOneServerWebsite(string websiteName);

        string GetMedicineOneIdentityConnectionString(string websiteName);

        Website GetMedicineOneIdentityWebsiteByName(string websiteName);

        Website GetMedicineOneLegacyServicesWebsiteByName(string websiteName);

        Website GetMedicineOneServerWebsiteByName(string websiteName);

        /// <summary>
        /// Unlike the per-product lookups above, which take only a name, this lookup also takes a
        /// filename.
        /// </summary>
        Website GetWebsiteByNameAndFilename(string websiteName, string filename);
        bool IsNetCoreHostingModuleInstalled();

        /// <summary>
        /// The port is passed as an int, and the range it must fall in is left to the
        /// implementation.
        /// </summary>
        bool IsPortValid(int port);

        List<Website> ListMedicineOneAPIWebsites();

        List<Website> ListMedicineOneIdentityWebsites();

        List<Website> ListMedicineOneLegacyServicesWebsites();

        List<Website> ListMedicineOneServerWebsites();

        List<Website> ListWebsitesByFilename(string filename);

        Website GetMedicineOneIdentityByAddress(string address);

        Website GetMedicineOneLegacyServiceByAddress(string address);

        /// <summary>
        /// The pool is located through the named site, so callers never pass a pool name.
        /// </summary>
        void StartApplicationPoolByWebsite(string websiteName);

        void StartWebsite(string websiteName);

        void StopApplicationPoolByWebsite(string websiteName);

        void StopWebsite(string websiteName);

        void SetWebsiteToAlwaysRunning(string websiteName);
    }
}
