/*
 * Resolves asset file paths under an "Assets" folder inside DSResources.ResourcesPath, computing
 * that root on first use and caching it.
 */
using CommonLibrary.Extensions;

using DSWebAppFramework.Common;

namespace FastFAR.Common.Desktop.Helpers
{
    public class AssetHelper
    {
        string assetRootFolder;

        public string AssetRootFolder
        {
            get
            {
                // Built once; if ResourcesPath changes later, the cached root stays as it was.
                if(assetRootFolder == null)
                    assetRootFolder = System.IO.Path.Combine(DSResources.ResourcesPath, "Assets");

                return assetRootFolder;
            }
        }

        /// <summary>
        /// If relativePath is rooted, Path.Combine returns it unchanged and the asset root is
        /// ignored.
        /// </summary>
        public string GetFullPath(string relativePath)
        {
            return System.IO.Path.Combine(AssetRootFolder, relativePath);
        }

    }
}
