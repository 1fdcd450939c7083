using System;

namespace SQLite
{
    /// <summary>
    /// Adds locking functions to SQLiteConnection.
    /// Provides a user-level 'lock' structure to allow users to apply arbitrary locks - to
    /// execute code that is not threadsafe by default.
    /// </summary>
    internal class SQLiteConnectionWithLock : SQLiteConnection
    {
        private readonly object _lockPoint = new object();

        public SQLiteConnectionWithLock(SQLiteConnectionString connectionString, SQLiteOpenFlags openFlags)
            : base(connectionString.DatabasePath, openFlags, connectionString.StoreDateTimeAsTicks)
        {
        }

        /// <summary>
        /// Dispose the result exactly once, on the thread that took it, typically with using.
        /// Monitor.Exit from another thread throws SynchronizationLockException. The same thread
        /// may re-enter.
        /// </summary>
        public IDisposable Lock()
        {
            return new LockWrapper(_lockPoint);
        }

        private class LockWrapper : IDisposable
        {
            private object _lockPoint;

            public LockWrapper(object lockPoint)
            {
                _lockPoint = lockPoint;
                System.Threading.Monitor.Enter(_lockPoint);
            }

            public void Dispose()
            {
                System.Threading.Monitor.Exit(_lockPoint);
            }
        }
    }
}
