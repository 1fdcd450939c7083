using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

#if USE_CSHARP_SQLITE
using Sqlite3 = Community.CsharpSqlite.Sqlite3;
using Sqlite3DatabaseHandle = Community.CsharpSqlite.Sqlite3.sqlite3;
using Sqlite3Statement = Community.CsharpSqlite.Sqlite3.Vdbe;
#elif USE_WP8_NATIVE_SQLITE
using Sqlite3 = Sqlite.Sqlite3;
using Sqlite3DatabaseHandle = Sqlite.Database;
using Sqlite3Statement = Sqlite.Statement;
#else
using Sqlite3DatabaseHandle = System.IntPtr;
using Sqlite3Statement = System.IntPtr;
#endif

namespace SQLite
{
	public class CreateTablesResult
	{
		public Dictionary<Type, int> Results { get; private set; }
		internal CreateTablesResult ()
		{
			this.Results = new Dictionary<Type, int>();
		}
	}
}
