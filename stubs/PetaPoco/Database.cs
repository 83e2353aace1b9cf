// Stand-in for PetaPoco's Database: runs SQL with @0-style arguments through the given ADO.NET
// provider, maps rows to POCOs, writes POCOs by table and key, and nests transactions on one
// shared connection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PetaPoco
{
    public class Database
    {
        private static readonly Regex Parameter = new Regex(@"@@|(?<!@)@(\d+)", RegexOptions.Compiled);
        private static readonly Regex SelectStatement = new Regex(@"^\s*(SELECT|WITH|DECLARE|SET|EXEC|EXECUTE)\s", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly string _connectionString;
        private readonly DbProviderFactory _provider;
        private DbConnection _sharedConnection;
        private int _sharedConnectionDepth;
        private DbTransaction _transaction;
        private int _transactionDepth;
        private bool _transactionCancelled;

        public Database(string connectionString, DbProviderFactory provider)
        {
            _connectionString = connectionString;
            _provider = provider;
        }

        public ITransaction GetTransaction()
        {
            return new Transaction(this);
        }

        public List<T> Fetch<T>(Sql sql)
        {
            return Fetch<T>(sql.SQL, sql.Arguments);
        }

        /// <summary>
        /// SQL that is not a SELECT gets "SELECT columns FROM table" of T put in front; SQL
        /// starting with ';' is run as it is, less the ';'.
        /// </summary>
        public List<T> Fetch<T>(string sql, params object[] args)
        {
            var type = typeof(T);
            var scalar = type.IsValueType || type == typeof(string) || type == typeof(byte[]);
            var poco = scalar ? null : PocoData.For(type);
            if (sql.TrimStart().StartsWith(";"))
                sql = sql.TrimStart().Substring(1);
            else if (!scalar && !SelectStatement.IsMatch(sql))
            {
                var columns = string.Join(", ", poco.Columns.Where(c => !c.Value.ResultColumn).Select(c => c.Value.ColumnName));
                sql = sql.TrimStart().StartsWith("FROM ", StringComparison.OrdinalIgnoreCase)
                    ? $"SELECT {columns} {sql}"
                    : $"SELECT {columns} FROM {poco.Table.TableName}\n{sql}";
            }

            return Run(sql, args, cmd =>
            {
                var result = new List<T>();
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(scalar ? (T)FromDb(reader.GetValue(0), type) : (T)ReadPoco(reader, type, poco));
                }
                return result;
            });
        }

        public T FirstOrDefault<T>(Sql sql)
        {
            return Fetch<T>(sql).FirstOrDefault();
        }

        public T SingleOrDefault<T>(Sql sql)
        {
            return Fetch<T>(sql).SingleOrDefault();
        }

        public int Execute(string sql, params object[] args)
        {
            return Run(sql, args, cmd => cmd.ExecuteNonQuery());
        }

        public object Insert(string tableName, string primaryKeyName, object poco)
        {
            return Insert(tableName, primaryKeyName, true, poco);
        }

        /// <summary>
        /// With autoIncrement the key column is left to the database and the new key is written
        /// back onto the POCO and returned; otherwise the POCO's key is inserted and returned.
        /// </summary>
        public object Insert(string tableName, string primaryKeyName, bool autoIncrement, object poco)
        {
            var data = PocoData.For(poco.GetType());
            var columns = data.Columns.Where(c => !c.Value.ResultColumn && !(autoIncrement && IsKey(c.Value, primaryKeyName))).ToList();
            var args = columns.Select(c => ToDb(data, c, poco)).ToArray();
            var key = data.Find(primaryKeyName);
            var names = string.Join(", ", columns.Select(c => c.Value.ColumnName));
            var values = string.Join(", ", columns.Select((c, i) => "@" + i));

            if (!autoIncrement)
            {
                Execute($"INSERT INTO {tableName} ({names}) VALUES ({values})", args);
                return key.Key?.GetValue(poco, null);
            }

            // Npgsql hands the new key back by RETURNING, SQL Server by OUTPUT INSERTED.
            var sql = IsNpgsql
                ? $"INSERT INTO {tableName} ({names}) VALUES ({values}) RETURNING {primaryKeyName}"
                : $"INSERT INTO {tableName} ({names}) OUTPUT INSERTED.{primaryKeyName} VALUES ({values})";
            var id = Run(sql, args, cmd => cmd.ExecuteScalar());
            if (key.Key != null)
            {
                id = FromDb(id, key.Key.PropertyType);
                key.Key.SetValue(poco, id, null);
            }
            return id;
        }

        public int Update(string tableName, string primaryKeyName, object poco)
        {
            var data = PocoData.For(poco.GetType());
            var columns = data.Columns.Where(c => !c.Value.ResultColumn && !IsKey(c.Value, primaryKeyName)).ToList();
            var args = columns.Select(c => ToDb(data, c, poco)).Concat(new[] { ToDb(data, data.Find(primaryKeyName), poco) }).ToArray();
            var set = string.Join(", ", columns.Select((c, i) => c.Value.ColumnName + " = @" + i));
            return Execute($"UPDATE {tableName} SET {set} WHERE {primaryKeyName} = @{columns.Count}", args);
        }

        public int Delete(string tableName, string primaryKeyName, object poco)
        {
            var data = PocoData.For(poco.GetType());
            return Execute($"DELETE FROM {tableName} WHERE {primaryKeyName} = @0", ToDb(data, data.Find(primaryKeyName), poco));
        }

        private bool IsNpgsql
        {
            get { return _provider.GetType().Namespace.StartsWith("Npgsql", StringComparison.Ordinal); }
        }

        private static bool IsKey(ColumnInfo column, string primaryKeyName)
        {
            return string.Equals(column.ColumnName, primaryKeyName, StringComparison.OrdinalIgnoreCase);
        }

        private static object ToDb(PocoData data, KeyValuePair<System.Reflection.PropertyInfo, ColumnInfo> column, object poco)
        {
            var value = column.Key.GetValue(poco, null);
            var convert = data.Mapper.GetToDbConverter(column.Key);
            return convert != null ? convert(value) : value;
        }

        private static object ReadPoco(DbDataReader reader, Type type, PocoData data)
        {
            var poco = Activator.CreateInstance(type);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var column = data.Find(reader.GetName(i));
                if (column.Key == null || reader.IsDBNull(i))
                    continue;
                var convert = data.Mapper.GetFromDbConverter(column.Key, reader.GetFieldType(i));
                var value = reader.GetValue(i);
                column.Key.SetValue(poco, convert != null ? convert(value) : FromDb(value, column.Key.PropertyType), null);
            }
            return poco;
        }

        private static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
                return value;
            if (target.IsEnum)
                return value is string s ? Enum.Parse(target, s, true) : Enum.ToObject(target, value);
            if (target == typeof(Guid))
                return new Guid(value.ToString());
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns @0-style references into provider parameters (an enumerable argument into one
        /// parameter per item, separated by commas) and "@@" into "@", then runs the command on
        /// the shared connection and inside the open transaction, if any.
        /// </summary>
        private TResult Run<TResult>(string sql, object[] args, Func<DbCommand, TResult> execute)
        {
            OpenSharedConnection();
            try
            {
                using (var cmd = _sharedConnection.CreateCommand())
                {
                    cmd.Transaction = _transaction;
                    var names = new Dictionary<int, string>();
                    cmd.CommandText = Parameter.Replace(sql, m =>
                    {
                        if (m.Value == "@@")
                            return "@";
                        var index = int.Parse(m.Groups[1].Value);
                        if (!names.TryGetValue(index, out var name))
                        {
                            // A reference past the end of args fails here with the array's
                            // IndexOutOfRangeException, not with the ArgumentOutOfRangeException
                            // PetaPoco throws for too few parameters.
                            var arg = args[index];
                            var items = arg is IEnumerable e && !(arg is string) && !(arg is byte[]) ? e.Cast<object>() : new[] { arg };
                            name = string.Join(", ", items.Select(item => AddParameter(cmd, item)));
                            names[index] = name;
                        }
                        return name;
                    });
                    return execute(cmd);
                }
            }
            finally
            {
                CloseSharedConnection();
            }
        }

        private static string AddParameter(DbCommand cmd, object value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@p" + cmd.Parameters.Count;
            if (value != null && value.GetType().IsEnum)
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
            return p.ParameterName;
        }

        private void OpenSharedConnection()
        {
            if (_sharedConnectionDepth++ == 0)
            {
                _sharedConnection = _provider.CreateConnection();
                _sharedConnection.ConnectionString = _connectionString;
                _sharedConnection.Open();
            }
        }

        private void CloseSharedConnection()
        {
            if (--_sharedConnectionDepth == 0)
            {
                _sharedConnection.Dispose();
                _sharedConnection = null;
            }
        }

        private void BeginTransaction()
        {
            if (_transactionDepth++ == 0)
            {
                OpenSharedConnection();
                _transaction = _sharedConnection.BeginTransaction();
                _transactionCancelled = false;
            }
        }

        /// <summary>The outermost end commits, unless any level ended without Complete.</summary>
        private void EndTransaction(bool completed)
        {
            _transactionCancelled |= !completed;
            if (--_transactionDepth == 0)
            {
                if (_transactionCancelled)
                    _transaction.Rollback();
                else
                    _transaction.Commit();
                _transaction.Dispose();
                _transaction = null;
                CloseSharedConnection();
            }
        }

        private class Transaction : ITransaction
        {
            private Database _db;

            public Transaction(Database db)
            {
                _db = db;
                _db.BeginTransaction();
            }

            public void Complete()
            {
                _db.EndTransaction(true);
                _db = null;
            }

            public void Dispose()
            {
                _db?.EndTransaction(false);
                _db = null;
            }
        }
    }
}
