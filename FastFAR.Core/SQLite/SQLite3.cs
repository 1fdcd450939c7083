using System;
using System.Runtime.InteropServices;

namespace SQLite
{
    /// <summary>
    /// The native SQLite library; Mono maps "sqlite3" to libsqlite3.so.0.
    /// </summary>
    internal static class SQLite3
    {
        public const int Ok = 0;
        public const int Row = 100;
        public const int Done = 101;

        public const int Integer = 1;
        public const int Float = 2;
        public const int Text = 3;
        public const int Blob = 4;

        /// <summary>
        /// SQLITE_TRANSIENT: SQLite copies a bound value before the call returns.
        /// </summary>
        public static readonly IntPtr Transient = new IntPtr(-1);

        private const string Library = "sqlite3";

        [DllImport(Library, EntryPoint = "sqlite3_open_v2")]
        public static extern int Open(byte[] filename, out IntPtr db, int flags, IntPtr vfs);

        [DllImport(Library, EntryPoint = "sqlite3_close_v2")]
        public static extern int Close(IntPtr db);

        [DllImport(Library, EntryPoint = "sqlite3_errmsg")]
        public static extern IntPtr ErrorMessage(IntPtr db);

        [DllImport(Library, EntryPoint = "sqlite3_changes")]
        public static extern int Changes(IntPtr db);

        [DllImport(Library, EntryPoint = "sqlite3_prepare_v2")]
        public static extern int Prepare(IntPtr db, byte[] sql, int length, out IntPtr statement, IntPtr tail);

        [DllImport(Library, EntryPoint = "sqlite3_step")]
        public static extern int Step(IntPtr statement);

        [DllImport(Library, EntryPoint = "sqlite3_finalize")]
        public static extern int Finalize(IntPtr statement);

        [DllImport(Library, EntryPoint = "sqlite3_bind_null")]
        public static extern int BindNull(IntPtr statement, int index);

        [DllImport(Library, EntryPoint = "sqlite3_bind_int64")]
        public static extern int BindInt64(IntPtr statement, int index, long value);

        [DllImport(Library, EntryPoint = "sqlite3_bind_double")]
        public static extern int BindDouble(IntPtr statement, int index, double value);

        [DllImport(Library, EntryPoint = "sqlite3_bind_text")]
        public static extern int BindText(IntPtr statement, int index, byte[] value, int length, IntPtr destructor);

        [DllImport(Library, EntryPoint = "sqlite3_bind_blob")]
        public static extern int BindBlob(IntPtr statement, int index, byte[] value, int length, IntPtr destructor);

        [DllImport(Library, EntryPoint = "sqlite3_column_count")]
        public static extern int ColumnCount(IntPtr statement);

        [DllImport(Library, EntryPoint = "sqlite3_column_name")]
        public static extern IntPtr ColumnName(IntPtr statement, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_type")]
        public static extern int ColumnType(IntPtr statement, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_int64")]
        public static extern long ColumnInt64(IntPtr statement, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_double")]
        public static extern double ColumnDouble(IntPtr statement, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_text")]
        public static extern IntPtr ColumnText(IntPtr statement, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_blob")]
        public static extern IntPtr ColumnBlob(IntPtr statement, int index);

        [DllImport(Library, EntryPoint = "sqlite3_column_bytes")]
        public static extern int ColumnBytes(IntPtr statement, int index);
    }
}
