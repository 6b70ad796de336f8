/*
 * Gives each derived test class its own scratch folder, created in the constructor and deleted
 * with all its contents in Dispose. xUnit builds and disposes a new instance for every test, so
 * tests never see each other's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Setup.Common.Tests
{
    /// <summary>
    /// A fresh folder under the system's temporary folder for one test, removed after it.
    /// </summary>
    public abstract class TemporaryFolder : IDisposable
    {
        /// <summary>
        /// The name holds a space and a 32-digit hex GUID, so every path built from it contains a
        /// space and differs between runs.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "setup-common " + Guid.NewGuid().ToString("N"));

        protected TemporaryFolder()
        {
            Directory.CreateDirectory(Folder);
        }

        protected string Write(string relativePath, string content)
        {
            var path = Path.Combine(Folder, relativePath);
            // Creates any missing parent folders, such as "release/bin" for "release/bin/lib.dll".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        protected static void Run(string program, string arguments, string folder)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The output is read to the end before WaitForExit so the child can't block on a
                // full pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public virtual void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
