/*
 * Deploys a release folder as a site, the way the installer does: copies the folder into
 * sites/SITE under the current folder, creates the site on a new .NET Core pool, starts it and
 * prints what IIS then holds for it.
 * Usage: mono Setup.Common.Example.exe RELEASE_FOLDER SITE_NAME PORT
 */
using Setup.Common.FileManager;
using Setup.Common.IIS;
using Setup.Common.IIS.Models;
using System;
using System.IO;

namespace Setup.Common.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: Setup.Common.Example.exe RELEASE_FOLDER SITE_NAME PORT");
                return 1;
            }

            var siteName = args[1];
            var sitePath = Path.GetFullPath(Path.Combine("sites", siteName));
            var iisTool = new IISTool();

            new FileManagerTool().CopyFolder(args[0], sitePath);
            iisTool.CreateWebsite(new NewWebsite(siteName + "Pool", siteName, new Binding(BindingType.http, "", "0.0.0.0", int.Parse(args[2]), null), ManagedRuntimeVersion.NetCore, sitePath));
            iisTool.StartWebsite(siteName);

            var website = iisTool.GetWebsiteByNameAndFilename(siteName, "*.dll");
            if (website is null)
            {
                Console.WriteLine($"Site {siteName} holds no dll in {sitePath}.");
                return 1;
            }

            Console.WriteLine($"Site {website.SiteName} on pool {website.ApplicationPool} at {website.Address}, version {website.Version}");
            return 0;
        }
    }
}
