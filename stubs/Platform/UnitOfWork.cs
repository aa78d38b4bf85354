// Stand-in for the host's local data store: NHibernate (Fluent maps of T's assembly) on a SQLite file via Microsoft.Data.Sqlite.
using System.Data.Common;
using System.Linq.Expressions;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using Microsoft.Data.Sqlite;
using NHibernate;
using NHibernate.Driver;

namespace Torritix.DordeTor.Client.DataStore
{
    /// <summary>NHibernate driver for Microsoft.Data.Sqlite (NHibernate ships none).</summary>
    public class MicrosoftSqliteDriver : ReflectionBasedDriver
    {
        public MicrosoftSqliteDriver()
            : base("Microsoft.Data.Sqlite", "Microsoft.Data.Sqlite", "Microsoft.Data.Sqlite.SqliteConnection", "Microsoft.Data.Sqlite.SqliteCommand")
        {
        }

        public override bool UseNamedPrefixInSql => true;
        public override bool UseNamedPrefixInParameter => true;
        public override string NamedPrefix => "@";
        public override bool SupportsMultipleOpenReaders => false;
    }

    public interface IRepository<TEntity> where TEntity : class
    {
        IEnumerable<TEntity> Read();
        IEnumerable<TEntity> Filter(Expression<Func<TEntity, bool>> predicate);
        void Create(TEntity entity);
        void Update(TEntity entity);
        void Delete(TEntity entity);
        void Delete(IEnumerable<TEntity> entities);
    }

    public interface IUnitOfWork<T>
    {
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        IRepository<TEntity> Repository<TEntity>() where TEntity : class;
        bool CheckIfColumnExists(string tableName, string columnName);
        void RunSqlQuery(string query);
    }

    internal static class StoreLock
    {
        internal static readonly object Gate = new();
        internal static readonly Dictionary<string, ISessionFactory> Factories = new();
    }

    /// <summary>One session per Begin…Commit; a process-wide lock is held from Begin to Commit/Rollback.</summary>
    public class UnitOfWork<T> : IUnitOfWork<T>
    {
        private readonly string _connectionString;
        private readonly ISessionFactory _factory;
        private ISession _session;
        private ITransaction _transaction;

        public UnitOfWork(string dbFilePath, bool showSql)
        {
            var path = Path.GetFullPath(dbFilePath);
            _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            lock (StoreLock.Gate)
            {
                var key = path + "|" + typeof(T).Assembly.FullName;
                if (!StoreLock.Factories.TryGetValue(key, out _factory))
                {
                    var db = SQLiteConfiguration.Standard.ConnectionString(_connectionString).Driver<MicrosoftSqliteDriver>();
                    if (showSql)
                    {
                        db = db.ShowSql();
                    }
                    var cfg = Fluently.Configure().Database(db)
                        .Mappings(m => m.FluentMappings.AddFromAssembly(typeof(T).Assembly))
                        .ExposeConfiguration(c => c.SetProperty(NHibernate.Cfg.Environment.Hbm2ddlKeyWords, "none")).BuildConfiguration();
                    var script = cfg.GenerateSchemaCreationScript(new NHibernate.Dialect.SQLiteDialect());
                    using (var con = Open())
                    {
                        foreach (var sql in script.Where(s => s.StartsWith("create table ", StringComparison.OrdinalIgnoreCase)))
                        {
                            Execute(con, "create table if not exists " + sql.Substring("create table ".Length));
                        }
                    }
                    _factory = cfg.BuildSessionFactory();
                    StoreLock.Factories[key] = _factory;
                }
            }
        }

        public void BeginTransaction()
        {
            Monitor.Enter(StoreLock.Gate);
            try
            {
                _session = _factory.OpenSession();
                _transaction = _session.BeginTransaction();
            }
            catch
            {
                Close();
                throw;
            }
        }

        public void CommitTransaction()
        {
            try
            {
                _transaction?.Commit();
            }
            finally
            {
                Close();
            }
        }

        public void RollbackTransaction()
        {
            try
            {
                if (_transaction != null && _transaction.IsActive)
                {
                    _transaction.Rollback();
                }
            }
            finally
            {
                Close();
            }
        }

        public IRepository<TEntity> Repository<TEntity>() where TEntity : class
            => new SessionRepository<TEntity>(_session ?? throw new InvalidOperationException("No transaction begun."));

        public bool CheckIfColumnExists(string tableName, string columnName)
        {
            lock (StoreLock.Gate)
            {
                using var con = Open();
                using var cmd = con.CreateCommand();
                cmd.CommandText = $"PRAGMA table_info(\"{tableName.Replace("\"", "\"\"")}\")";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    if (string.Equals(reader.GetString(reader.GetOrdinal("name")), columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void RunSqlQuery(string query)
        {
            if (_session == null)
            {
                throw new InvalidOperationException("No transaction begun.");
            }
            using var cmd = _session.Connection.CreateCommand();
            _transaction.Enlist(cmd);
            cmd.CommandText = query;
            cmd.ExecuteNonQuery();
        }

        private SqliteConnection Open()
        {
            var con = new SqliteConnection(_connectionString);
            con.Open();
            return con;
        }

        private static void Execute(DbConnection con, string sql)
        {
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        private void Close()
        {
            _transaction?.Dispose();
            _session?.Dispose();
            _transaction = null;
            _session = null;
            if (Monitor.IsEntered(StoreLock.Gate))
            {
                Monitor.Exit(StoreLock.Gate);
            }
        }

        private sealed class SessionRepository<TEntity> : IRepository<TEntity> where TEntity : class
        {
            private readonly ISession _session;

            public SessionRepository(ISession session) => _session = session;

            public IEnumerable<TEntity> Read() => _session.Query<TEntity>().ToList();

            public IEnumerable<TEntity> Filter(Expression<Func<TEntity, bool>> predicate) => _session.Query<TEntity>().Where(predicate).ToList();

            public void Create(TEntity entity) => _session.Save(entity);

            public void Update(TEntity entity) => _session.Update(entity);

            public void Delete(TEntity entity) => _session.Delete(entity);

            public void Delete(IEnumerable<TEntity> entities)
            {
                foreach (var e in entities.ToList())
                {
                    _session.Delete(e);
                }
            }
        }
    }
}
