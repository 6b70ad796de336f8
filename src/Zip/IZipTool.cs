/*
 * Unpacks a self-extracting archive executable into a destination folder.
 */
namespace Setup.Common.Zip
{
    public interface IZipTool
    {
        void ExtractExecutableFile(string executablePath, string destinationFolderPath);
    }
}
