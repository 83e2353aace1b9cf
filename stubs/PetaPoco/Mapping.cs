// Stand-in for PetaPoco's mapping: TableInfo and ColumnInfo by convention (table named after the
// class, one column per public read/write property, named after it) and the per-assembly mapper
// registry Mappers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PetaPoco.Internal;

namespace PetaPoco
{
    public class TableInfo
    {
        public string TableName { get; set; }

        public static TableInfo FromPoco(Type pocoType)
        {
            return new TableInfo { TableName = pocoType.Name };
        }
    }

    public class ColumnInfo
    {
        public string ColumnName { get; set; }

        /// <summary>A result column is read when a query returns it but never inserted or updated.</summary>
        public bool ResultColumn { get; set; }

        public static ColumnInfo FromProperty(PropertyInfo propertyInfo)
        {
            return new ColumnInfo { ColumnName = propertyInfo.Name };
        }
    }

    public static class Mappers
    {
        private static readonly Dictionary<Assembly, IMapper> Registered = new Dictionary<Assembly, IMapper>();

        /// <summary>Uses the mapper for every POCO type defined in the assembly.</summary>
        public static void Register(Assembly assembly, IMapper mapper)
        {
            lock (Registered) Registered[assembly] = mapper;
        }

        internal static IMapper GetMapper(Type pocoType)
        {
            lock (Registered)
                return Registered.TryGetValue(pocoType.Assembly, out var mapper) ? mapper : Singleton<ConventionMapper>.Instance;
        }
    }

    internal class ConventionMapper : IMapper
    {
        public TableInfo GetTableInfo(Type pocoType) { return TableInfo.FromPoco(pocoType); }
        public ColumnInfo GetColumnInfo(PropertyInfo pocoProperty) { return ColumnInfo.FromProperty(pocoProperty); }
        public Func<object, object> GetFromDbConverter(PropertyInfo TargetProperty, Type SourceType) { return null; }
        public Func<object, object> GetToDbConverter(PropertyInfo SourceProperty) { return null; }
    }

    /// <summary>The table and columns of one POCO type as its mapper describes them.</summary>
    internal class PocoData
    {
        public IMapper Mapper;
        public TableInfo Table;
        public List<KeyValuePair<PropertyInfo, ColumnInfo>> Columns;

        public static PocoData For(Type type)
        {
            var mapper = Mappers.GetMapper(type);
            return new PocoData
            {
                Mapper = mapper,
                Table = mapper.GetTableInfo(type),
                Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                    .Select(p => new KeyValuePair<PropertyInfo, ColumnInfo>(p, mapper.GetColumnInfo(p)))
                    .Where(c => c.Value != null)
                    .ToList(),
            };
        }

        public KeyValuePair<PropertyInfo, ColumnInfo> Find(string columnName)
        {
            return Columns.FirstOrDefault(c => string.Equals(c.Value.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
