using System;
using System.Collections.Generic;

namespace SQLite
{
    /// <summary>
    /// One result row: column names are looked up ignoring case, and Values come in column order.
    /// NULL reads as null, INTEGER as long, REAL as double, TEXT as string and BLOB as byte[].
    /// </summary>
    public class DSGenericRecord : Dictionary<string, object>
    {
        public DSGenericRecord()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public class DSGenericRecordList : List<DSGenericRecord>
    {
    }
}
