/*
 * Splits a trimmed, slash-separated path into its segments and keeps the trimmed text; "a/b" gives
 * a and b, and "/a" gives an empty Root.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FastFAR.Core.Classes
{
    public class ContentPath : List<string>
    {
        public string PathString { get; private set; }

        public string Root
        {
            get { return this.First(); }
        }

        public ContentPath(string path)
        {
            PathString = path.Trim();
            this.AddRange(PathString.Split(new[] { '/' }));
        }
    }
}
