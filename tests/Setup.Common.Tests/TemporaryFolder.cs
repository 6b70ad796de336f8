using System;
using System.IO;

namespace Setup.Common.Tests
{
    /// <summary>
    /// A fresh folder under the system's temporary folder for one test, removed after it.
    /// </summary>
    public abstract class TemporaryFolder : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "setup-common " + Guid.NewGuid().ToString("N"));

        protected TemporaryFolder()
        {
            Directory.CreateDirectory(Folder);
        }

        protected string Write(string relativePath, string content)
        {
            var path = Path.Combine(Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public virtual void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
