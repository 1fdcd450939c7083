/*
 * Supplies the desktop program's name, version, folder layout and unlock status to the shared
 * ApplicationData base class. The data root is built under the framework's base data path, and the
 * temporary and document folders sit inside it. Each path is worked out and created on disk the
 * first time it is read, then cached in its field until ResetMemoization clears all three. Unlock
 * status is not cached: it is asked of the unlock service on every read.
 */
using System;
using System.IO;
using FastFAR.Core;
using FastFAR.Core.Classes;
using FastFAR.Core.Utility;
using DSWebAppFramework.Common;
using FastFAR.Common.Desktop.Helpers;
using CommonLibrary.FileSystem;
using System.Windows;
using System.Reflection;
using FastFAR.Core.Unlock;
using TinyIoC;

namespace FastFAR.Common.Desktop
{
    public class ApplicationDataImplementation : ApplicationData
    {
        string dataRootFolder;
        string temporaryRootFolder;
        string documentRootFolder;

        /// <summary>
        /// All three path fields start null, which the getters read as not yet computed;
        /// documentRootFolder is simply left at its default null.
        /// </summary>
        public ApplicationDataImplementation()
        {
            this.dataRootFolder = null;
            this.temporaryRootFolder = null;
        }

        public override string ApplicationName
        {
            get
            {
                return "FastFAR";
            }
        }

        public override string ApplicationVersion
        {
            get
            {
                // Reports the version of the assembly that holds this class, as four dot-separated
                // numbers such as 1.2.0.0.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public override string DataRootFolder
        {
            get
            {
                if (dataRootFolder == null)
                {
                    // The path is built and created only on the first read, so later reads return
                    // the cached string without touching the disk.
                    this.dataRootFolder = Path.Combine(DSResources.BaseDataPath, "SellaNia", "FastFAR");
                    this.dataRootFolder.CreateDirectoryIfNotExists();
                }
                return this.dataRootFolder;
            }
        }

        public override string TemporaryRootFolder {
            get
            {
                if (temporaryRootFolder == null)
                {
                    // Reading DataRootFolder here ensures the root exists before the temporary
                    // folder is created inside it.
                    this.temporaryRootFolder = Path.Combine(DataRootFolder, Constants.TempFolderName);

                    this.temporaryRootFolder.CreateDirectoryIfNotExists();
                }
                return this.temporaryRootFolder;
            }
        }

        public override string DocumentRootFolder
        {
            get
            {
                if (documentRootFolder == null)
                {
                    this.documentRootFolder = Path.Combine(DataRootFolder, Constants.DocumentFolderName);
                    documentRootFolder.CreateDirectoryIfNotExists();
                }
                return this.documentRootFolder;
            }
        }

        public override string GetFullPathInAssetsFolder(string relativePath)
        {
            // A new helper is made on every call, and resolving the relative path is left entirely
            // to it.
            return new AssetHelper().GetFullPath(relativePath);
        }

        public override bool IsUnlocked {
            get
            {
                // Resolved from the current container on each read, so an IUnlockService must be
                // registered, and a change in unlock state shows up at once.
                return  TinyIoCContainer.Current.Resolve<IUnlockService>().IsGroupUnlocked(Constants.GroupAbbreviation);
            }
        }

        /// <summary>
        /// Clears the cached data, temporary and document paths.
        /// </summary>
        public override void ResetMemoization()
        {
            // After this, the next read of each path rebuilds it and re-creates the folder if it
            // was deleted.
            this.dataRootFolder = null;
            this.temporaryRootFolder = null;
            this.documentRootFolder = null;
        }
    }
}
