// Stand-in for the maker's CommonLibrary (not to be had): file helpers over System.IO.
using System.IO;

namespace CommonLibrary.FileSystem
{
    public static class DSFile
    {
        public static bool Exists(string path) => File.Exists(path);

        public static void Copy(string source, string target, bool overwrite) => File.Copy(source, target, overwrite);

        public static void Delete(string path) => File.Delete(path);

        public static byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

        public static void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);

        public static string ReadAllText(string path) => File.ReadAllText(path);
    }

    public static class DSDirectory
    {
        public static void CreateDirectoryIfNotExists(this string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }
}
