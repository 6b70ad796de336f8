/*
 * Performs the file system steps of a deployment: it grants an application pool full control of a
 * folder, empties a folder except for named entries, copies a folder tree into another, creates
 * folders and checks paths. Progress is reported only through FileManagerToolLogEvent, and
 * messages are dropped when nothing subscribes. CleanFolder and CopyFolder both first reset
 * attributes to Normal through the recursive ClearReadOnlyAttribute, so read-only entries can then
 * be deleted or overwritten. All keep and ignore lists match entry names, not paths, ignoring
 * case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

namespace Setup.Common.FileManager
{
    public class FileManagerTool : IFileManagerTool
    {
        public event EventHandler<FileManagerToolLogEventArgs> FileManagerToolLogEvent;

        private void LogEvent(string text)
        {
            FileManagerToolLogEvent?.Invoke(this, new FileManagerToolLogEventArgs(text));
        }

        /// <summary>
        /// Adds an inherited allow rule for the pool's account "IIS APPPOOL\&lt;pool&gt;" that
        /// flows to subfolders and files. The rule is added to the folder's current access list, so
        /// existing rules stay. It throws when the folder is missing.
        /// </summary>
        public void AssignFolderFullControlToApplicationPool(string folderPath, string applicationPool)
        {
            var directory = new DirectoryInfo(folderPath);

            if (!directory.Exists)
            {
                throw new DirectoryNotFoundException($"\"{folderPath}\" does not exist");
            }

            var security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule("IIS APPPOOL\\" + applicationPool, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));

            directory.SetAccessControl(security);
        }

        /// <summary>
        /// Only top-level entries are tested against the keep lists. A kept folder survives whole,
        /// while any other folder is deleted recursively, even if it contains names that appear in
        /// the lists. Null lists keep nothing.
        /// </summary>
        public void CleanFolder(string folderPath, List<string> filesToKeep = null, List<string> foldersToKeep = null)
        {
            LogEvent("CleanFolder: starting");

            var folder = new DirectoryInfo(folderPath);

            if (!folder.Exists)
            {
                throw new DirectoryNotFoundException($"\"{folderPath}\" does not exist");
            }

            // Attributes are reset first because deleting a read-only file, or a folder that holds
            // one, fails. Kept names at any depth are skipped here, so their attributes stay as
            // they were; inside a folder that is deleted below they are reset before the delete.
            ClearReadOnlyAttribute(folder, filesToKeep, foldersToKeep);

            foreach (var file in folder.GetFiles())
            {
                if (filesToKeep != null && filesToKeep.Contains(file.Name, StringComparer.OrdinalIgnoreCase))
                {
                    LogEvent($"CleanFolder: ignored file \"{file.FullName}\"");

                    continue;
                }

                LogEvent($"CleanFolder: going to delete file \"{file.FullName}\"");

                file.Delete();
            }

            foreach (var directory in folder.GetDirectories())
            {
                if (foldersToKeep != null && foldersToKeep.Contains(directory.Name, StringComparer.OrdinalIgnoreCase))
                {
                    LogEvent($"CleanFolder: ignored folder \"{directory.FullName}\"");

                    continue;
                }

                LogEvent($"CleanFolder: going to delete folder \"{directory.FullName}\"");

                // Kept names inside the folder were skipped above, so every attribute in it is
                // reset before the recursive delete removes it together with everything inside it.
                ClearReadOnlyAttribute(directory, null, null);
                directory.Delete(true);
            }

            LogEvent("CleanFolder: finished");
        }

        /// <summary>
        /// A missing source throws before anything is created. An absent target is created. An
        /// existing target has its attributes reset, except for entries on the two skip lists, so
        /// the overwriting copy can replace read-only files. The source ignore lists apply by name
        /// at every depth.
        /// </summary>
        public void CopyFolder(string sourceFolderPath, string targetFolderPath, List<string> sourceFilesToIgnore = null, List<string> sourceFoldersToIgnore = null,
            List<string> targetFilesToSkipWhenClearingReadonlyAttribute = null, List<string> targetFoldersToSkipWhenClearingReadonlyAttribute = null)
        {
            LogEvent("CopyFolder: starting");

            var sourceFolder = new DirectoryInfo(sourceFolderPath);

            if (!sourceFolder.Exists)
            {
                throw new DirectoryNotFoundException($"\"{sourceFolderPath}\" does not exist");
            }

            var targetFolder = new DirectoryInfo(targetFolderPath);

            if (!targetFolder.Exists)
            {
                Directory.CreateDirectory(targetFolderPath);

                LogEvent($"CopyFolder: created target folder \"{targetFolderPath}\"");
            }
            else
            {
                ClearReadOnlyAttribute(targetFolder, targetFilesToSkipWhenClearingReadonlyAttribute, targetFoldersToSkipWhenClearingReadonlyAttribute);
            }

            // The copy merges into the target: target files that have no counterpart in the source
            // are left in place.
            Copy(sourceFolder, targetFolder, sourceFilesToIgnore, sourceFoldersToIgnore);

            LogEvent("CopyFolder: finished");
        }

        public void CreateFolderIfNotExists(string folderPath)
        {
            var directory = new DirectoryInfo(folderPath);

            if (!directory.Exists)
            {
                Directory.CreateDirectory(folderPath);
            }
        }

        /// <summary>
        /// Returns true only for a path that parses and is rooted. For example, "C:\site" gives
        /// true, "site\bin" gives false, and a path with illegal characters gives false because
        /// GetFullPath throws.
        /// </summary>
        public bool IsPathValid(string path)
        {
            try
            {
                Path.GetFullPath(path);
                return Path.IsPathRooted(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// CallerMemberName prefixes each log line with the caller's name. Only the top-level call
        /// receives the public method's name; the recursive call passes no caller, so nested
        /// folders log this method's own name.
        /// </summary>
        private void ClearReadOnlyAttribute(DirectoryInfo directory, List<string> filesToKeep, List<string> foldersToKeep, [CallerMemberName] string caller = null)
        {
            // A folder named in foldersToKeep is skipped together with all its contents, at any
            // depth.
            if (foldersToKeep != null && foldersToKeep.Contains(directory.Name, StringComparer.OrdinalIgnoreCase))
            {
                LogEvent($"{caller}|ClearReadOnlyAttribute: ignored folder \"{directory.FullName}\"");
                return;
            }

            LogEvent($"{caller}|ClearReadOnlyAttribute: going to change FileAttributes to Normal for folder \"{directory.FullName}\"");

            // Setting Normal replaces every attribute, so hidden and system flags are cleared as
            // well as read-only.
            directory.Attributes = FileAttributes.Normal;

            foreach (var file in directory.GetFiles())
            {
                if (filesToKeep != null && filesToKeep.Contains(file.Name, StringComparer.OrdinalIgnoreCase))
                {
                    LogEvent($"{caller}|ClearReadOnlyAttribute: ignored file \"{file.FullName}\"");

                    continue;
                }

                LogEvent($"{caller}|ClearReadOnlyAttribute: going to change FileAttributes to Normal for file \"{file.FullName}\"");

                file.Attributes = FileAttributes.Normal;
            }

            foreach (var subDirectory in directory.GetDirectories())
            {
                ClearReadOnlyAttribute(subDirectory, filesToKeep, foldersToKeep);
            }
        }

        /// <summary>
        /// Subfolders are copied before files. CreateSubdirectory also returns a folder that
        /// already exists, so copying into an existing tree merges into it. The exclusion lists are
        /// passed down, so matching names are skipped at every level.
        /// </summary>
        private void Copy(DirectoryInfo sourceFolder, DirectoryInfo targetFolder, List<string> sourceFilesToExclude = null, List<string> sourceFoldersToExclude = null)
        {
            foreach (DirectoryInfo subFolder in sourceFolder.GetDirectories())
            {
                if (sourceFoldersToExclude != null && sourceFoldersToExclude.Contains(subFolder.Name, StringComparer.OrdinalIgnoreCase))
                {
                    LogEvent($"CopyFolder: ignored folder \"{subFolder.FullName}\" since its name matches folders to exclude");

                    continue;
                }

                LogEvent($"CopyFolder: going to copy folder \"{subFolder.FullName}\"");

                Copy(subFolder, targetFolder.CreateSubdirectory(subFolder.Name), sourceFilesToExclude, sourceFoldersToExclude);
            }

            foreach (var file in sourceFolder.GetFiles())
            {
                if (sourceFilesToExclude != null && sourceFilesToExclude.Contains(file.Name, StringComparer.OrdinalIgnoreCase))
                {
                    LogEvent($"CopyFolder: ignored file \"{file.FullName}\" since its name matches files to exclude");

                    continue;
                }

                LogEvent($"CopyFolder: going to copy file \"{file.FullName}\"");

                // Overwrite is true, so a file with the same name in the target is replaced.
                file.CopyTo(Path.Combine(targetFolder.FullName, file.Name), true);
            }
        }
    }

    /// <summary>
    /// Carries the text of one log message raised by FileManagerTool.
    /// </summary>
    public class FileManagerToolLogEventArgs : EventArgs
    {
        public FileManagerToolLogEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
