// Stand-in for PetaPoco's Sql builder: joins clauses (consecutive WHERE clauses with AND,
// consecutive ORDER BY clauses with commas) and renumbers each clause's @0-style arguments.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PetaPoco
{
    public class Sql
    {
        private static readonly Regex ArgumentReference = new Regex(@"(?<!@)@(\d+)", RegexOptions.Compiled);
        private readonly List<KeyValuePair<string, object[]>> _parts = new List<KeyValuePair<string, object[]>>();

        public static Sql Builder
        {
            get { return new Sql(); }
        }

        public Sql Append(string sql, params object[] args)
        {
            _parts.Add(new KeyValuePair<string, object[]>(sql, args ?? new object[0]));
            return this;
        }

        public Sql Where(string sql, params object[] args)
        {
            return Append("WHERE (" + sql + ")", args);
        }

        public Sql OrderBy(params object[] columns)
        {
            return Append("ORDER BY " + string.Join(", ", columns));
        }

        public Sql Select(params object[] columns)
        {
            return Append("SELECT " + string.Join(", ", columns));
        }

        public Sql From(params object[] tables)
        {
            return Append("FROM " + string.Join(", ", tables));
        }

        public SqlJoinClause InnerJoin(string table)
        {
            return new SqlJoinClause(Append("INNER JOIN " + table));
        }

        /// <summary>The whole statement, its arguments numbered @0, @1... in Arguments' order.</summary>
        public string SQL
        {
            get { return Build(out _); }
        }

        public object[] Arguments
        {
            get { Build(out var args); return args; }
        }

        private string Build(out object[] arguments)
        {
            var sb = new StringBuilder();
            var args = new List<object>();
            string previous = null;
            foreach (var part in _parts)
            {
                var sql = part.Key.Trim();
                if (previous != null && Starts(previous, "WHERE ") && Starts(sql, "WHERE "))
                    sql = "AND " + sql.Substring(6);
                else if (previous != null && Starts(previous, "ORDER BY ") && Starts(sql, "ORDER BY "))
                    sql = ", " + sql.Substring(9);
                previous = part.Key.Trim();

                var renumbered = new Dictionary<int, int>();
                // Only numbered references are rewritten here, unlike PetaPoco, which also expands
                // an enumerable argument into a list of parameters and resolves @name from an
                // argument's properties; the stub leaves those as written.
                sql = ArgumentReference.Replace(sql, m =>
                {
                    var local = int.Parse(m.Groups[1].Value);
                    if (!renumbered.TryGetValue(local, out var global))
                    {
                        global = args.Count;
                        args.Add(part.Value[local]);
                        renumbered[local] = global;
                    }
                    return "@" + global;
                });
                if (sb.Length > 0)
                    sb.Append('\n');
                sb.Append(sql);
            }
            arguments = args.ToArray();
            return sb.ToString();
        }

        private static bool Starts(string sql, string keyword)
        {
            return sql.StartsWith(keyword, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SqlJoinClause
    {
        private readonly Sql _sql;

        public SqlJoinClause(Sql sql)
        {
            _sql = sql;
        }

        public Sql On(string onClause, params object[] args)
        {
            return _sql.Append("ON " + onClause, args);
        }
    }
}
