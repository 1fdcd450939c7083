using System.Drawing;

namespace FastFAR.Win.Properties
{
    /// <summary>
    /// The window icon, embedded as Properties/icon.ico; the file is a blank placeholder, the art is missing.
    /// </summary>
    internal static class Resources
    {
        internal static Icon icon
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("FastFAR.Win.Properties.icon.ico")); }
        }
    }
}
