// Stand-in for the maker's web-page window framework (its renderer can't run here): shared types.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CommonLibrary.Network;

namespace DSWebAppFramework.Common
{
    public interface IDSWindow
    {
        event EventHandler Loading;

        event EventHandler Closing;
    }

    /// <summary>
    /// Keeps the open views; the topmost one takes the page's events.
    /// </summary>
    public interface IDSWindowController
    {
        void ShowView(DSView view);

        void CloseView(DSView view);
    }

    public class DSAppConfiguration
    {
        public string ContentHolderViewPath { get; set; }
    }

    public enum SystemFeature
    {
        Url,
        NewWindow
    }

    public static class DSResources
    {
        /// <summary>
        /// The user's application-data folder; tests may point it elsewhere.
        /// </summary>
        public static string BaseDataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// The program's folder, where Assets is.
        /// </summary>
        public static string ResourcesPath => AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// A real HTTP request through the default proxy: any HTTP answer means reachable.
    /// </summary>
    public class ReachabilityImplementation : Reachability
    {
        public override bool IsHostReachable(string url)
        {
            return IsHostReachableAsync(url).Result;
        }

        public override async Task<bool> IsHostReachableAsync(string url)
        {
            try
            {
                using (var client = new HttpClient())
                    await client.GetAsync(url).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
