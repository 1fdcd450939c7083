using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SQLite
{
    public class SQLiteConnectionString
    {
        public string DatabasePath { get; private set; }

        public bool StoreDateTimeAsTicks { get; private set; }

        public SQLiteConnectionString(string databasePath, bool storeDateTimeAsTicks)
        {
            DatabasePath = databasePath;
            StoreDateTimeAsTicks = storeDateTimeAsTicks;
        }
    }

    /// <summary>
    /// One open database file. Values are always bound as parameters to the '?' marks of the SQL.
    /// The object calls (Find, InsertOrReplace, Delete, Table) use the table named as the class, its
    /// columns named as the public read-write properties, and the property named Id (any case) as the key.
    /// </summary>
    public class SQLiteConnection : IDisposable
    {
        private IntPtr handle;

        public string DatabasePath { get; private set; }

        public bool StoreDateTimeAsTicks { get; private set; }

        public SQLiteConnection(string databasePath, bool storeDateTimeAsTicks = true)
            : this(databasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create, storeDateTimeAsTicks)
        {
        }

        public SQLiteConnection(string databasePath, SQLiteOpenFlags openFlags, bool storeDateTimeAsTicks = true)
        {
            DatabasePath = databasePath;
            StoreDateTimeAsTicks = storeDateTimeAsTicks;
            if (SQLite3.Open(Utf8Z(databasePath), out handle, (int)openFlags, IntPtr.Zero) != SQLite3.Ok)
            {
                var error = LastError();
                Dispose();
                throw error;
            }
        }

        public void Dispose()
        {
            if (handle != IntPtr.Zero)
                SQLite3.Close(handle);
            handle = IntPtr.Zero;
        }

        /// <summary>
        /// Runs one statement and gives the number of rows it changed.
        /// </summary>
        public int Execute(string query, params object[] args)
        {
            var statement = Prepare(query, args);
            try
            {
                while (Step(statement)) { }
                return SQLite3.Changes(handle);
            }
            finally
            {
                SQLite3.Finalize(statement);
            }
        }

        /// <summary>
        /// The first column of the first row; no row, or NULL, gives default(T).
        /// </summary>
        public T ExecuteScalar<T>(string query, params object[] args)
        {
            var record = GenericQuery(query, args).FirstOrDefault();
            var value = record?.Values.FirstOrDefault();
            return value == null ? default(T) : (T)ConvertValue(value, typeof(T));
        }

        public DSGenericRecordList GenericQuery(string query, params object[] args)
        {
            var records = new DSGenericRecordList();
            var statement = Prepare(query, args);
            try
            {
                int columns = SQLite3.ColumnCount(statement);
                while (Step(statement))
                {
                    var record = new DSGenericRecord();
                    for (int i = 0; i < columns; i++)
                        record[Utf8(SQLite3.ColumnName(statement, i))] = ReadColumn(statement, i);
                    records.Add(record);
                }
            }
            finally
            {
                SQLite3.Finalize(statement);
            }
            return records;
        }

        /// <summary>
        /// Each row as a new T, columns set onto the properties of the same name, ignoring case.
        /// </summary>
        public List<T> Query<T>(string query, params object[] args) where T : new()
        {
            var properties = Columns(typeof(T)).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            return GenericQuery(query, args).Select(record =>
            {
                var item = new T();
                foreach (var column in record)
                {
                    if (properties.TryGetValue(column.Key, out var property))
                        property.SetValue(item, ConvertValue(column.Value, property.PropertyType));
                }
                return item;
            }).ToList();
        }

        public void RunInTransaction(Action action)
        {
            Execute("BEGIN");
            try
            {
                action();
                Execute("COMMIT");
            }
            catch
            {
                Execute("ROLLBACK");
                throw;
            }
        }

        public T Find<T>(object pk) where T : new()
        {
            return Query<T>($"SELECT * FROM {typeof(T).Name} WHERE {Key(typeof(T)).Name} = ?", pk).FirstOrDefault();
        }

        public int InsertOrReplace(object obj)
        {
            var columns = Columns(obj.GetType());
            return Execute($"INSERT OR REPLACE INTO {obj.GetType().Name} ({string.Join(",", columns.Select(c => c.Name))}) VALUES ({string.Join(",", columns.Select(c => "?"))})",
                columns.Select(c => c.GetValue(obj)).ToArray());
        }

        public int Delete(object obj)
        {
            var key = Key(obj.GetType());
            return Execute($"DELETE FROM {obj.GetType().Name} WHERE {key.Name} = ?", key.GetValue(obj));
        }

        public List<T> Table<T>() where T : new()
        {
            return Query<T>($"SELECT * FROM {typeof(T).Name}");
        }

        private static PropertyInfo[] Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray();
        }

        private static PropertyInfo Key(Type type)
        {
            return Columns(type).First(p => string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase));
        }

        private IntPtr Prepare(string query, object[] args)
        {
            var sql = Encoding.UTF8.GetBytes(query);
            if (SQLite3.Prepare(handle, sql, sql.Length, out var statement, IntPtr.Zero) != SQLite3.Ok)
                throw LastError();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (Bind(statement, i + 1, args[i]) != SQLite3.Ok)
                        throw LastError();
                }
            }
            catch
            {
                SQLite3.Finalize(statement);
                throw;
            }
            return statement;
        }

        private int Bind(IntPtr statement, int index, object value)
        {
            switch (value)
            {
                case null:
                    return SQLite3.BindNull(statement, index);
                case string text:
                    var bytes = Encoding.UTF8.GetBytes(text);
                    return SQLite3.BindText(statement, index, bytes, bytes.Length, SQLite3.Transient);
                case byte[] blob:
                    return SQLite3.BindBlob(statement, index, blob, blob.Length, SQLite3.Transient);
                case bool flag:
                    return SQLite3.BindInt64(statement, index, flag ? 1 : 0);
                case DateTime date:
                    return StoreDateTimeAsTicks ? SQLite3.BindInt64(statement, index, date.Ticks) : Bind(statement, index, date.ToString("o", CultureInfo.InvariantCulture));
                case float _:
                case double _:
                case decimal _:
                    return SQLite3.BindDouble(statement, index, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                case Enum _:
                case IConvertible _ when value.GetType().IsPrimitive:
                    return SQLite3.BindInt64(statement, index, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                default:
                    return Bind(statement, index, value.ToString());
            }
        }

        /// <summary>
        /// True while a row is ready; false once the statement is done.
        /// </summary>
        private bool Step(IntPtr statement)
        {
            int result = SQLite3.Step(statement);
            if (result == SQLite3.Row)
                return true;
            if (result == SQLite3.Done)
                return false;
            throw LastError();
        }

        private static object ReadColumn(IntPtr statement, int index)
        {
            switch (SQLite3.ColumnType(statement, index))
            {
                case SQLite3.Integer:
                    return SQLite3.ColumnInt64(statement, index);
                case SQLite3.Float:
                    return SQLite3.ColumnDouble(statement, index);
                case SQLite3.Text:
                    return Encoding.UTF8.GetString(Bytes(SQLite3.ColumnText(statement, index), SQLite3.ColumnBytes(statement, index)));
                case SQLite3.Blob:
                    return Bytes(SQLite3.ColumnBlob(statement, index), SQLite3.ColumnBytes(statement, index));
                default:
                    return null;
            }
        }

        private object ConvertValue(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type.IsEnum)
                return Enum.ToObject(type, value);
            if (type == typeof(DateTime))
                return StoreDateTimeAsTicks ? new DateTime(Convert.ToInt64(value)) : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private Exception LastError()
        {
            return new InvalidOperationException(Utf8(SQLite3.ErrorMessage(handle)) + " (" + DatabasePath + ")");
        }

        private static byte[] Bytes(IntPtr data, int length)
        {
            var bytes = new byte[length];
            if (length > 0)
                Marshal.Copy(data, bytes, 0, length);
            return bytes;
        }

        /// <summary>
        /// Reads a zero-terminated UTF-8 string.
        /// </summary>
        private static string Utf8(IntPtr text)
        {
            int length = 0;
            while (Marshal.ReadByte(text, length) != 0)
                length++;
            return Encoding.UTF8.GetString(Bytes(text, length));
        }

        private static byte[] Utf8Z(string text)
        {
            return Encoding.UTF8.GetBytes(text + "\0");
        }
    }
}
