// Stand-in for the maker's web-page window framework (its renderer can't run here): modal views.
using DSWebAppFramework.Common;

namespace DSWebAppFramework.Win
{
    public static class DSViewExtensions
    {
        /// <summary>
        /// Shows the view over the others; the size is the page's and has no effect here.
        /// </summary>
        public static void ShowModal(this DSView view, int width, int height)
        {
            view.ShowFullscreen();
        }
    }
}
