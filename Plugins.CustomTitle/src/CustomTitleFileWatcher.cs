/*
 * Watches a single file path and raises Changed when that file, or the folder holding it, is
 * created, deleted, modified or renamed. The constructor splits the path into name, folder and the
 * folder's parent. Start roots two FileSystemWatchers at that parent: one filtered to the file
 * name and one unfiltered for renames. Start and Stop share syncObject.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        #region Events

        /// <summary>
        /// The empty delegate lets EmitChanged invoke the event without a null check when no
        /// handler is attached.
        /// </summary>
        public event EventHandler Changed = delegate {};

        #endregion Events

        #region Variables

        private readonly object syncObject = new object();

        private FileSystemWatcher folderWatcher;
        private FileSystemWatcher folderParentWatcher;

        private readonly string customTitleFileName;
        private readonly string customTitleFilePath;
        private readonly string customTitleFolder;
        private readonly string customTitleFolderParent;

        #endregion Variables

        #region Constructor

        public CustomTitleFileWatcher(string path)
        {
            customTitleFilePath = path;

            customTitleFolder = Path.GetDirectoryName(customTitleFilePath);
            // For C:\a\b\title.txt the folder is C:\a\b and this is C:\a, so renaming the folder
            // itself is still seen.
            customTitleFolderParent = Path.GetDirectoryName(customTitleFolder);
            customTitleFileName = Path.GetFileName(path);
        }

        #endregion Constructor

        #region Public Methods

        public void Start()
        {
            lock (syncObject)
            {
                // Disposes watchers from an earlier Start; the lock is re-entrant, so this nested
                // call does not block.
                Stop();

                try
                {
                    folderWatcher                 = new FileSystemWatcher(customTitleFolderParent, customTitleFileName);
                    // The filter matches the name in any subfolder, so
                    // FileSystemWatcherEventHandler narrows events to the exact path.
                    folderWatcher.IncludeSubdirectories = true;
                    folderWatcher.EnableRaisingEvents = true;

                    folderWatcher.Created += this.FileSystemWatcherEventHandler;
                    folderWatcher.Deleted += this.FileSystemWatcherEventHandler;
                    folderWatcher.Changed += this.FileSystemWatcherEventHandler;
                    folderWatcher.Renamed += this.FileSystemWatcherEventHandler;

                    folderParentWatcher                     = new FileSystemWatcher(customTitleFolderParent);
                    folderParentWatcher.IncludeSubdirectories = true;
                    folderParentWatcher.EnableRaisingEvents   = true;

                    folderParentWatcher.Renamed += this.RenamedEventHandler;
                }
                catch (Exception e)
                {
                    // If the second watcher fails, the first stays running until the next Stop.
                    ApplicationLog.WriteError(e);
                }
            }
        }

        public void Stop()
        {
            lock (syncObject)
            {
                if (folderWatcher != null)
                {
                    folderWatcher.EnableRaisingEvents = false;

                    folderWatcher.Created -= this.FileSystemWatcherEventHandler;
                    folderWatcher.Deleted -= this.FileSystemWatcherEventHandler;
                    folderWatcher.Changed -= this.FileSystemWatcherEventHandler;
                    folderWatcher.Renamed -= this.FileSystemWatcherEventHandler;

                    folderWatcher.Dispose();
                    folderWatcher = null;
                }

                if (folderParentWatcher != null)
                {
                    folderParentWatcher.EnableRaisingEvents = false;

                    folderParentWatcher.Renamed -= this.RenamedEventHandler;

                    folderParentWatcher.Dispose();
                    folderParentWatcher = null;
                }
            }
        }

        #endregion Public Methods

        #region Event handlers

        private void FileSystemWatcherEventHandler(object sender, FileSystemEventArgs e)
        {
            lock (syncObject)
            {
                // Ignores events after Stop and files of the same name elsewhere, such as
                // C:\a\c\title.txt; the comparison is case-insensitive.
                if (folderWatcher != null && string.Compare(e.FullPath, customTitleFilePath, StringComparison.OrdinalIgnoreCase) == 0)
                    this.EmitChanged();
            }
        }

        private void RenamedEventHandler(object sender, RenamedEventArgs e)
        {
            // Reacts to the folder renamed away or renamed back with the file inside it, or to the
            // file renamed away.
            if (string.Compare(e.OldFullPath, customTitleFolder, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, customTitleFileName)) || (string.Compare(e.FullPath, customTitleFolder, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, customTitleFileName))) || string.Compare(e.OldFullPath, customTitleFilePath, StringComparison.OrdinalIgnoreCase) == 0)
                this.EmitChanged();
        }

        #endregion Event handlers

        #region Private methods

        private void EmitChanged()
        {
            // Subscribers run synchronously on the watcher's callback thread.
            this.Changed(this, EventArgs.Empty);
        }

        #endregion Private methods
    }
}
