/*
 * Tests FileManagerTool on folder trees written into the test's temporary folder. It covers
 * cleaning a folder while keeping named entries, merging one tree into another, creating folders,
 * checking paths, and granting pool access on a missing folder. Names to keep or skip are matched
 * regardless of case, and read-only files must not block a delete or overwrite. Cleaning reports
 * its steps through FileManagerToolLogEvent, whose messages the first test collects.
 */
using Setup.Common.FileManager;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Setup.Common.Tests
{
    public class FileManagerToolTests : TemporaryFolder
    {
        private readonly FileManagerTool tool = new FileManagerTool();

        [Fact]
        public void CleanFolderKeepsTheNamedEntriesAndDeletesTheRestWithLogMessages()
        {
            var messages = new List<string>();
            // The handler is attached before the call, so every message of the run is collected.
            tool.FileManagerToolLogEvent += (sender, e) => messages.Add(e.Message);
            Write("site/appsettings.json", "keep");
            Write("site/logs/today.log", "keep");
            Write("site/old.dll", "delete");
            Write("site/bin/old.dll", "delete");
            // Read-only files must still be deleted, including one named like a kept file but
            // sitting inside bin.
            File.SetAttributes(Write("site/bin/readonly.dll", "delete"), FileAttributes.ReadOnly);
            File.SetAttributes(Write("site/readonly.txt", "delete"), FileAttributes.ReadOnly);
            File.SetAttributes(Write("site/bin/appsettings.json", "delete"), FileAttributes.ReadOnly);

            // The kept names differ in case from the files on disk, so a match must ignore case.
            // bin/appsettings.json still goes because its folder is not kept.
            tool.CleanFolder(Path.Combine(Folder, "site"), new List<string> { "APPSETTINGS.json" }, new List<string> { "Logs" });

            // Only the kept file and folder remain at the top level. Names reduces full paths to
            // bare names so they can be compared.
            Assert.Equal(new[] { "appsettings.json" }, Names(Directory.GetFiles(Path.Combine(Folder, "site"))));
            Assert.Equal(new[] { "logs" }, Names(Directory.GetDirectories(Path.Combine(Folder, "site"))));
            Assert.True(File.Exists(Path.Combine(Folder, "site", "logs", "today.log")));
            Assert.Contains("CleanFolder: starting", messages);
            Assert.Contains($"CleanFolder: going to delete file \"{Path.Combine(Folder, "site", "old.dll")}\"", messages);
            Assert.Contains($"CleanFolder: ignored folder \"{Path.Combine(Folder, "site", "logs")}\"", messages);
            // A kept name inside a deleted folder loses its read-only flag too, as Windows deletes no read-only file.
            Assert.Contains($"CleanFolder|ClearReadOnlyAttribute: going to change FileAttributes to Normal for file \"{Path.Combine(Folder, "site", "bin", "appsettings.json")}\"", messages);
            Assert.Contains("CleanFolder: finished", messages);
        }

        [Fact]
        public void CopyFolderMergesIntoAReadOnlyTargetAndSkipsIgnoredNamesAtEveryDepth()
        {
            Write("release/app.dll", "new app");
            Write("release/bin/lib.dll", "new lib");
            // Ignored names apply at every depth, so bin/appsettings.json and bin/logs are skipped
            // even below the top level.
            Write("release/bin/appsettings.json", "ignored");
            Write("release/bin/logs/a.log", "ignored");
            // Target files are read-only, so the copy must overwrite them regardless.
            File.SetAttributes(Write("site/app.dll", "old app"), FileAttributes.ReadOnly);
            File.SetAttributes(Write("site/bin/lib.dll", "old lib"), FileAttributes.ReadOnly);
            Write("site/bin/appsettings.json", "deployed");
            Write("site/extra.txt", "extra");

            tool.CopyFolder(Path.Combine(Folder, "release"), Path.Combine(Folder, "site"), new List<string> { "appsettings.json" }, new List<string> { "logs" });

            Assert.Equal("new app", File.ReadAllText(Path.Combine(Folder, "site", "app.dll")));
            Assert.Equal("new lib", File.ReadAllText(Path.Combine(Folder, "site", "bin", "lib.dll")));
            // The deployed settings file survives because its source copy was skipped. extra.txt
            // survives because copying does not remove target files that are absent from the
            // source.
            Assert.Equal("deployed", File.ReadAllText(Path.Combine(Folder, "site", "bin", "appsettings.json")));
            Assert.Equal("extra", File.ReadAllText(Path.Combine(Folder, "site", "extra.txt")));
            Assert.False(Directory.Exists(Path.Combine(Folder, "site", "bin", "logs")));
        }

        [Fact]
        public void CopyFolderCreatesAMissingTargetAndThrowsForAMissingSource()
        {
            Write("release/sub/file.txt", "content");

            // Neither level of the target exists, so the copy must create it along with the nested
            // sub folder.
            tool.CopyFolder(Path.Combine(Folder, "release"), Path.Combine(Folder, "new", "site"));

            Assert.Equal("content", File.ReadAllText(Path.Combine(Folder, "new", "site", "sub", "file.txt")));
            // A missing source throws, and the target must not have been created first.
            Assert.Throws<DirectoryNotFoundException>(() => tool.CopyFolder(Path.Combine(Folder, "missing"), Path.Combine(Folder, "other")));
            Assert.False(Directory.Exists(Path.Combine(Folder, "other")));
        }

        [Fact]
        public void CreateFolderIfNotExistsCreatesTheFolderAndKeepsAnExistingOne()
        {
            var path = Path.Combine(Folder, "a", "b");

            tool.CreateFolderIfNotExists(path);
            Write("a/b/file.txt", "kept");
            // A second call on an existing folder must keep its contents.
            tool.CreateFolderIfNotExists(path);

            Assert.True(File.Exists(Path.Combine(path, "file.txt")));
        }

        [Fact]
        public void IsPathValidAcceptsOnlyRootedPaths()
        {
            Assert.True(tool.IsPathValid(Folder));
            // A relative path is rejected even though it is well formed.
            Assert.False(tool.IsPathValid(Path.Combine("site", "bin")));
        }

        [Fact]
        public void AssignFolderFullControlToApplicationPoolThrowsForAMissingFolder()
        {
            Assert.Throws<DirectoryNotFoundException>(() => tool.AssignFolderFullControlToApplicationPool(Path.Combine(Folder, "missing"), "Pool"));
        }

        private static string[] Names(string[] paths)
        {
            // Rewrites the array in place and returns the same instance.
            for (var i = 0; i < paths.Length; i++)
            {
                paths[i] = Path.GetFileName(paths[i]);
            }

            return paths;
        }
    }
}
