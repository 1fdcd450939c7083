// Stand-in for the external updater program wyUpdate.exe, which FFWindow asks at start.
using System;
using System.IO;
using System.Reflection;

namespace WyUpdate
{
    /// <summary>
    /// The version on offer is the one written in available-version.txt beside this program.
    /// "-quickcheck -justcheck" exits 2 when it is newer than FastFAR.Win.exe beside it, else 0;
    /// without arguments it says it would update, and exits.
    /// </summary>
    internal static class Program
    {
        private const int UpdateAvailable = 2;

        private static int Main(string[] args)
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var offered = Path.Combine(folder, "available-version.txt");
            var installed = AssemblyName.GetAssemblyName(Path.Combine(folder, "FastFAR.Win.exe")).Version;

            if (Array.IndexOf(args, "-justcheck") < 0)
            {
                Console.WriteLine("wyUpdate: would update FastFAR " + installed + (File.Exists(offered) ? " to " + File.ReadAllText(offered).Trim() : string.Empty));
                return 0;
            }

            return File.Exists(offered) && new Version(File.ReadAllText(offered).Trim()) > installed ? UpdateAvailable : 0;
        }
    }
}
