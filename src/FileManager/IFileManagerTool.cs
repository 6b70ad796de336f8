/*
 * Declares the folder work the installer relies on: creating, cleaning and copying folders,
 * granting an application pool full control over a folder, and checking paths. Progress is
 * reported to subscribers through a log event.
 */
using System;
using System.Collections.Generic;

namespace Setup.Common.FileManager
{
    public interface IFileManagerTool
    {
        event EventHandler<FileManagerToolLogEventArgs> FileManagerToolLogEvent;

        void AssignFolderFullControlToApplicationPool(string folderPath, string applicationPool);

        /// <summary>
        /// Both keep lists default to null, so callers may leave them out entirely.
        /// </summary>
        void CleanFolder(string folderPath, List<string> filesToKeep = null, List<string> foldersToKeep = null);

        void CopyFolder(string sourceFolderPath, string targetFolderPath, List<string> sourceFilesToIgnore = null, List<string> sourceFoldersToIgnore = null, List<string> targetFilesToSkipWhenClearingReadonlyAttribute = null, List<string> targetFoldersToSkipWhenClearingReadonlyAttribute = null);

        void CreateFolderIfNotExists(string folderPath);

        bool IsPathValid(string path);
    }
}
