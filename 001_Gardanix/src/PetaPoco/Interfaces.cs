/*
 * Declares PetaPoco's extension points: a transaction committed by Complete before disposal, and a
 * mapper that supplies table and column info for POCO types plus converters between database and
 * property values.
 */
using System;
using System.Data.Common;
using System.Linq.Expressions;
using System.Reflection;

namespace PetaPoco
{
    public interface ITransaction : IDisposable
    {
        void Complete();
    }

    public interface IMapper
    {
        TableInfo GetTableInfo(Type pocoType);
        ColumnInfo GetColumnInfo(PropertyInfo pocoProperty);
        Func<object, object> GetFromDbConverter(PropertyInfo TargetProperty, Type SourceType);
        Func<object, object> GetToDbConverter(PropertyInfo SourceProperty);
    }
}
