/*
 * Runs a caller-supplied operation on a fresh connection inside one serializable transaction while
 * holding the factory's WriteGate, so writes from this process never overlap.
 */
using System;
using System.Data;

namespace Almefen.Infrastructure.SQLite
{
    public sealed class SqliteUnitOfWork
    {
        private readonly SqliteConnectionFactory factory;

        public SqliteUnitOfWork(SqliteConnectionFactory factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public T Execute<T>(Func<System.Data.SQLite.SQLiteConnection, System.Data.SQLite.SQLiteTransaction, T> operation)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            lock (factory.WriteGate)
            using (var connection = factory.Open())
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                var result = operation(connection, transaction);
                // Commit runs only if the operation returns; an exception skips it, and disposing
                // the transaction rolls the work back.
                transaction.Commit();
                return result;
            }
        }
    }
}
