/*
 * Contract for a SQLite access layer that maps context names to database files through SetDB and
 * runs queries, scalars and commands against the default context. Context reaches named contexts,
 * and GetUniqueId hands out ids.
 */
using FastFAR.Core.Persistence;
using SQLite;

namespace FastFAR.Core.Contracts.Persistence
{
    public interface IDSPersistence
    {
        DSDatabaseContext Context { get; }
        void SetDB(string dbPath, string contextName = "_DEFAULT_");
        bool HasDB(string contextName);
        int ExecuteNonQuery(string sql, params object[] parameters);
        T GetScalar<T>(string sql, params object[] parameters);
        T[] RunQuery<T>(string sql, params object[] parameters) where T : class, new();
        DSGenericRecordList RunQuery(string sql, params object[] parameters);
        T RunSingleQuery<T>(string sql, params object[] parameters) where T : class, new();
        bool TableExists(string tableName);
        long GetUniqueId();
    }
}
