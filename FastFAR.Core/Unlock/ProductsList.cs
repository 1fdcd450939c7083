/*
 * Parses a confetti string into a two-level lookup of section name, then key, then value. Every
 * field is length-prefixed: decimal length, a semicolon, then exactly that many characters.
 * FromConfetti cuts top-level entries with GetEntry, and AddProduct splits each entry into a
 * header holding section and key entries, followed by the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FastFAR.Core.Unlock
{
    /// <summary>
    /// Top level that stores bucket of buckets of data
    /// </summary>
    public class ProductsList
    {
        const string Delimiter = ";";

        private Dictionary<string, Dictionary<string, string>> bucket = new Dictionary<string, Dictionary<string, string>>();

        public Dictionary<string, string>[] Items
        {
            get
            {
                return bucket.Values.ToArray();
            }
        }

        public bool HasItems
        {
            get
            {
                return Items.Length != 0;
            }
        }

        /// <summary>
        /// Private, so instances come only from FromConfetti.
        /// </summary>
        private ProductsList()
        {
        }

        public static ProductsList FromConfetti(string confetti)
        {
            ProductsList productsList = new ProductsList();
            // Stops once at most one character remains. Malformed input throws: a non-numeric
            // length gives FormatException, a missing semicolon an index error, and an oversized
            // length an ArgumentOutOfRangeException.
            while (confetti.Length > 1)
            {
                string entry = GetEntry(ref confetti);
                productsList.AddProduct(entry);
            }

            return productsList;
        }

        /// <summary>
        /// Example entry 7;1;A2;k1v: the header length is 7, so value is v. The recursive call then
        /// reads A as the section and k1 as the key. An entry without a semicolon is skipped.
        /// </summary>
        private void AddProduct(string rawSection, string value = null)
        {
            if (value == null)
            {
                string[] split = rawSection.Split(Delimiter.ToCharArray(), 2);
                if (split.Length == 2)
                {
                    int lenItem = Convert.ToInt32(split[0]);
                    rawSection = split[1];
                    value = rawSection.Substring(lenItem);
                    AddProduct(rawSection, value);
                }
            }
            else
            {
                var sectionNameKey = GetEntry(ref rawSection);
                var key = GetEntry(ref rawSection);

                TryAdd(sectionNameKey, key, value);
            }
        }

        /// <summary>
        /// Adding into one of the buckets
        /// </summary>
        /// <param name="sectionNameKey"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void TryAdd(string sectionNameKey, string key, string value)
        {
            Dictionary<string, string> _bucket = null;
            if (bucket.TryGetValue(sectionNameKey, out _bucket))
            {
                    try
                    {
                        // The indexer assignment adds a new key or replaces an existing one, so a
                        // later duplicate wins.
                        _bucket[key] = value;
                    }
                    catch
                    {
                        _bucket.Add(key, value);
                    }
            }
            else
            {
                _bucket = new Dictionary<string, string>();
                _bucket.Add(key, value);

                bucket.Add(sectionNameKey, _bucket);
            }
        }


        /// <summary>
        /// Replaces the dictionary; arrays already returned by Items keep their contents.
        /// </summary>
        public void Clear()
        {
            bucket = null;
            bucket = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Returns null when the section or the key is absent.
        /// </summary>
        public string Item(string sectionName, string key)
        {
            Dictionary<string, string> section;
            if (bucket.TryGetValue(sectionName, out section))
            {
                string res;
                if (section.TryGetValue(key, out res))
                {
                    return res;
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the counted field and advances data past it.
        /// </summary>
        private static string GetEntry(ref string data)
        {
            string[] split = data.Split(Delimiter.ToCharArray(), 2);
            int lenItem = Convert.ToInt32(split[0]);
            var retStr = split[1].Substring(0, lenItem);
            data = split[1].Substring(lenItem);
            return retStr;
        }
    }
}
