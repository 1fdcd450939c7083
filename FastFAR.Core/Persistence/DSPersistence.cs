/*
 * Runs SQLite work against database files registered by context name. SetDB stores a path in a
 * static dictionary shared by every DSPersistence. DSDatabaseContext creates a DSDatabaseInstance
 * on each access, and each instance operation looks up its path, opens a connection for that one
 * call and wraps the work in a retry policy. The facade methods forward to the "_DEFAULT_"
 * context, so SetDB must register that name before they are used. GetUniqueId produces increasing
 * ids from the clock under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Polly;
using SQLite;
using FastFAR.Core.Contracts.Persistence;

namespace FastFAR.Core.Persistence
{
    public class DSPersistence : IDSPersistence
    {
        /// <summary>
        /// Holds only a context name and its own retry policy and keeps no connection, so any
        /// number of instances may point at the same file.
        /// </summary>
        public class DSDatabaseInstance
        {
            private readonly string contextName;
            private Polly.Retry.RetryPolicy policy;

            internal DSDatabaseInstance(string contextName)
            {
                this.contextName = contextName;
                // Every exception type is retried up to five times with one second between tries.
                // A call therefore makes at most six attempts and can wait about five seconds
                // before the last exception escapes, including for errors that repeat every time,
                // such as a SQL syntax error.
                policy = Policy.Handle<Exception>().WaitAndRetry(5, attempt => TimeSpan.FromMilliseconds(1000));
            }

            private string DbPath
            {
                // Read on every call, so a path changed by SetDB after the instance exists is
                // picked up. An unregistered name throws KeyNotFoundException inside the policy
                // and is retried like any other failure.
                get { return dbPathHolder[contextName]; }
            }

            public T Read<T>(object pk) where T : class, new()
            {
                return policy.Execute(
                    () =>
                    {
                        // Each operation opens and disposes its own connection, so no connection
                        // or transaction lasts beyond the call.
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            return DB.Find<T>(pk);
                        }
                    });
            }

            public int Save(object obj)
            {
                return policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            // InsertOrReplace writes the row, replacing any row that has the same
                            // primary key.
                            return DB.InsertOrReplace(obj);
                        }
                    });
            }

            public int Delete(object obj)
            {
                return policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            return DB.Delete(obj);
                        }
                    });
            }

            public List<T> List<T>() where T : class, new()
            {
                return policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            return DB.Table<T>().ToList();
                        }
                    });
            }

            public int ExecuteNonQuery(string sql, params object[] parameters)
            {
                return policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            return DB.Execute(sql, parameters);
                        }
                    });
            }

            public T GetScalar<T>(string sql, params object[] parameters)
            {
                return policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            return DB.ExecuteScalar<T>(sql, parameters);
                        }
                    });
            }

            public void RunBatch(IList<string> sqlQueryBatch)
            {
                policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            // All statements share one connection and one transaction. If one
                            // fails, the policy reruns the whole batch from the first statement on
                            // a new connection.
                            DB.RunInTransaction(
                                () =>
                                {
                                    foreach (var sqlQuery in sqlQueryBatch)
                                        DB.Execute(sqlQuery);
                                });
                        }
                    });
            }

            public T[] RunQuery<T>(string sql, params object[] parameters) where T : class, new()
            {
                return policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            return DB.Query<T>(sql, parameters).ToArray();
                        }
                    });
            }

            public DSGenericRecordList RunQuery(string sql, params object[] parameters)
            {
                return policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            return DB.GenericQuery(sql, parameters);
                        }
                    });
            }

            public T RunSingleQuery<T>(string sql, params object[] parameters) where T : class, new()
            {
                return policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            var results = DB.Query<T>(sql, parameters);
                            // Returns null rather than throwing when the query yields no rows.
                            return results.Count > 0 ? results[0] : null;
                        }
                    });
            }

            public bool TableExists(string tableName)
            {
                return policy.Execute(
                    () =>
                    {
                        using (var DB = new SQLiteConnection(DbPath, false))
                        {
                            bool exists = false;
                            // LIKE matches case-insensitively for ASCII letters, and % or _ in
                            // tableName act as wildcards.
                            var sql = "SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE ?";
                            // Runs through this instance's RunQuery, which opens its own
                            // connection and applies the policy again inside the outer attempt.
                            // exists is true only when a row's name is non-blank.
                            var result = RunQuery(sql, tableName);
                            if (result.Count > 0)
                            {
                                exists = !string.IsNullOrWhiteSpace(result[0]["name"].ToString());
                            }

                            return exists;
                        }
                    });
            }
        }

        public DSDatabaseContext Context
        {
            get { return dbContext; }
        }

        private static readonly DSDatabaseContext dbContext = new DSDatabaseContext();
        /// <summary>
        /// Maps context name to file path. The field is static and public, so every DSPersistence
        /// and every DSDatabaseInstance see the same registrations.
        /// </summary>
        public static Dictionary<string, string> dbPathHolder = new Dictionary<string, string>();

        public void SetDB(string dbPath, string contextName = "_DEFAULT_")
        {
            // Registering an existing name replaces its path; nothing is opened here.
            dbPathHolder[contextName] = dbPath;
        }

        public bool HasDB(string contextName)
        {
            if (dbPathHolder == null) return false;
            return dbPathHolder.Keys.Contains(contextName);
        }

        public int ExecuteNonQuery(string sql, params object[] parameters)
        {
            // The facade methods all target the default context.
            return Context.Default.ExecuteNonQuery(sql, parameters);
        }

        public T GetScalar<T>(string sql, params object[] parameters)
        {
            return Context.Default.GetScalar<T>(sql, parameters);
        }

        public T[] RunQuery<T>(string sql, params object[] parameters) where T : class, new()
        {
            return Context.Default.RunQuery<T>(sql, parameters);
        }

        public DSGenericRecordList RunQuery(string sql, params object[] parameters)
        {
            return Context.Default.RunQuery(sql, parameters);
        }

        public T RunSingleQuery<T>(string sql, params object[] parameters) where T : class, new()
        {
            return Context.Default.RunSingleQuery<T>(sql, parameters);
        }

        public bool TableExists(string tableName)
        {
            return Context.Default.TableExists(tableName);
        }

        private static readonly object uniqueIdLock = new object();
        private static long lastUniqueId;

        /// <summary>
        /// A fixed-width 24-hour time stamp to the millisecond, plus a small random offset; an id
        /// that would not follow the last one given is moved just after it.
        /// </summary>
        public long GetUniqueId()
        {
            var uniqueId = long.MinValue;
            // If parsing fails, TryParse sets uniqueId to 0, so the long.MinValue start value
            // never survives.
            long.TryParse(DateTime.Now.ToString("MMddHHmmssfff"), out uniqueId);
            // A new Random on each call adds 0 to 98.
            uniqueId += new Random().Next(99);
            lock (uniqueIdLock)
            {
                // Under the lock, the id is forced above the last one handed out anywhere in the
                // process. If the last id was 1000 and this call computed 990, it returns 1001; a
                // computed id above 1001 is returned as is.
                lastUniqueId = Math.Max(uniqueId, lastUniqueId + 1);
                return lastUniqueId;
            }
        }
    }
}
