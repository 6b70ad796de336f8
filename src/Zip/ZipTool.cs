/*
 * Unpacks a self-extracting archive by running it with an output-folder switch and a yes switch,
 * blocks until it exits and throws when it exits with an error code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Setup.Common.Zip
{
    public class ZipTool : IZipTool
    {
        public void ExtractExecutableFile(string executablePath, string destinationFolderPath)
        {
            // The extension check is exact and case-sensitive, so only names ending in lower-case
            // .exe pass.
            if (Path.GetExtension(executablePath) != ".exe")
            {
                throw new ArgumentException("executablePath extension must be .exe");
            }

            // The destination is wrapped in quotes so a path with spaces stays one argument. The
            // window is hidden, and WaitForExit below makes the call return only after extraction
            // ends.
            using (var process = Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = "-o\"" + destinationFolderPath + "\" -y",
                WindowStyle = ProcessWindowStyle.Hidden,
            }))
            {
                process.WaitForExit();

                // A failed extraction, such as of a corrupt archive or onto a full disk, ends with
                // a nonzero exit code.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"\"{executablePath}\" exited with code {process.ExitCode}.");
                }
            }
        }
    }
}
