// Stand-in for the maker's web-page window framework (its renderer can't run here): the page as text lines.
using System;
using System.IO;
using Newtonsoft.Json;

namespace DSWebAppFramework.Common
{
    /// <summary>
    /// Where the pages' events come from (one line each) and where the pages' calls go; tests may swap both.
    /// </summary>
    public static class DSPage
    {
        public static TextReader Input { get; set; } = Console.In;

        public static TextWriter Output { get; set; } = Console.Out;

        internal static void Write(string kind, string text)
        {
            var output = Output;
            lock (output)
            {
                output.WriteLine(kind + " " + text);
                output.Flush();
            }
        }

        internal static string Json(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
