/*
 * Builds a real self-extracting archive with the 7z and chmod commands, then checks three things
 * about ZipTool: it extracts the archive into a folder whose name contains a space, it throws
 * InvalidOperationException once the archive is truncated, and it throws ArgumentException for a
 * path that doesn't end in ".exe".
 */
using Setup.Common.Zip;
using System;
using System.IO;
using Xunit;

namespace Setup.Common.Tests
{
    public class ZipToolTests : TemporaryFolder
    {
        [Fact]
        public void ExtractExecutableFileUnpacksASelfExtractingArchiveIntoAPathWithASpace()
        {
            Write("release/app.dll", "app");
            Write("release/bin/lib.dll", "lib");
            var archive = Path.Combine(Folder, "release.exe");
            // 7z runs inside "release", so the archive stores app.dll and bin/lib.dll at relative
            // paths, and the assertions expect them directly under the destination.
            Run("7z", $"a -sfx/usr/lib/p7zip/7zCon.sfx \"{archive}\" app.dll bin", Path.Combine(Folder, "release"));
            Run("chmod", $"+x \"{archive}\"", Folder);
            var destination = Path.Combine(Folder, "site folder");

            new ZipTool().ExtractExecutableFile(archive, destination);

            Assert.Equal("app", File.ReadAllText(Path.Combine(destination, "app.dll")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(destination, "bin", "lib.dll")));

            // A truncated archive makes the extractor exit with an error code.
            using (var file = File.OpenWrite(archive))
            {
                file.SetLength(file.Length - 10);
            }
            Assert.Throws<InvalidOperationException>(() => new ZipTool().ExtractExecutableFile(archive, Path.Combine(Folder, "broken")));
        }

        [Fact]
        public void ExtractExecutableFileThrowsForAPathNotEndingInExe()
        {
            Assert.Throws<ArgumentException>(() => new ZipTool().ExtractExecutableFile(Path.Combine(Folder, "release.7z"), Folder));
        }

    }
}
