using System;
using System.IO;

namespace FastFAR.Core
{
    /// <summary>
    /// Platform layer: subclasses supply the root folders, asset lookup and unlock state.
    /// </summary>
    public abstract class ApplicationData
    {
        /// <summary>
        /// Path.Combine returns relativePath unchanged when it is rooted, ignoring DataRootFolder.
        /// </summary>
        public string GetFullPathInDataFolder(string relativePath)
        {
            return Path.Combine(DataRootFolder, relativePath);
        }

        /// <summary>
        ///   Allow to treat differently a file stored in the data folder. 
        ///   Ex under Xamarin, allow to exclude a file from being synchroned with iCloud
        ///   https://developer.apple.com/icloud/documentation/data-storage/index.html
        /// </summary>
        /// <param name="fileFullPath"></param>
        public virtual void SpecialTreatmentForFileCreatedInDataFolder(string fileFullPath)
        {
        }


        public string GetFullPathInTemporaryFolder(string relativePath)
        {
            return Path.Combine(TemporaryRootFolder, relativePath);
        }

        /// <summary>
        /// Returns null unless overridden, so callers going through DataManager must handle null.
        /// </summary>
        public virtual byte[] BytesFromResource(String name)
        {
            return null;
        }

        public virtual string StringFromResource(String name)
        {
            return null;
        }

        public abstract string ApplicationName { get; }

        public abstract string ApplicationVersion { get; }

        public abstract string DataRootFolder { get; }

        public abstract string TemporaryRootFolder { get; }

        public abstract string DocumentRootFolder { get; }

        public abstract string GetFullPathInAssetsFolder(string relativePath);

        /// <summary>
        /// Clear memoization cache thus forcing recalculation of cached variables
        /// </summary>
        public abstract void ResetMemoization();

        public abstract bool IsUnlocked { get; }
    }
}
