// Stand-in for the maker's CommonLibrary (not to be had): character transforms used on unlock data.
using System.Linq;
using System.Text;

namespace CommonLibrary.Formatters
{
    public static class FormatterExtensions
    {
        /// <summary>
        /// Shifts each character by the code of the key character at the same place, the key repeating.
        /// </summary>
        public static string LoTransform(this string text, string key)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
                result.Append((char)((text[i] - key[i % key.Length] + 0x10000) % 0x10000));
            return result.ToString();
        }

        /// <summary>
        /// Each character as its three-digit code: "AB" gives "065066".
        /// </summary>
        public static string EncryptByCharCode(this string text)
        {
            return string.Concat(text.Select(c => ((int)c).ToString("D3")));
        }
    }
}
