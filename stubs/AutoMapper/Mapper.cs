// Stand-in for AutoMapper 3.x's static Mapper: maps registered type pairs property by property
// (same name, or as set with ForMember), mapping nested objects and collections by their own maps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AutoMapper
{
    public static class Mapper
    {
        private static readonly Dictionary<Tuple<Type, Type>, TypeMap> Maps = new Dictionary<Tuple<Type, Type>, TypeMap>();

        public static IMappingExpression<TSource, TDestination> CreateMap<TSource, TDestination>()
        {
            var map = new TypeMap();
            lock (Maps) Maps[Tuple.Create(typeof(TSource), typeof(TDestination))] = map;
            return new MappingExpression<TSource, TDestination>(map);
        }

        public static TDestination Map<TDestination>(object source)
        {
            return source == null ? default(TDestination) : (TDestination)Map(source, source.GetType(), typeof(TDestination), null);
        }

        public static TDestination Map<TSource, TDestination>(TSource source)
        {
            return (TDestination)Map(source, typeof(TSource), typeof(TDestination), null);
        }

        public static TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            return (TDestination)Map(source, typeof(TSource), typeof(TDestination), destination);
        }

        private static TypeMap FindMap(Type sourceType, Type destinationType)
        {
            lock (Maps)
            {
                for (var t = sourceType; t != null; t = t.BaseType)
                    if (Maps.TryGetValue(Tuple.Create(t, destinationType), out var map))
                        return map;
            }
            return null;
        }

        private static object Map(object source, Type sourceType, Type destinationType, object destination)
        {
            if (source == null)
                return destination;
            var map = FindMap(source.GetType(), destinationType) ?? FindMap(sourceType, destinationType);
            if (map == null)
                throw new InvalidOperationException($"Missing type map configuration: {sourceType.Name} -> {destinationType.Name}");

            if (destination == null)
                destination = Activator.CreateInstance(destinationType);
            foreach (var property in destination.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                object value;
                if (map.Members.TryGetValue(property.Name, out var resolve))
                {
                    value = resolve(source);
                }
                else
                {
                    // Only a source property of exactly the same name is read; AutoMapper also
                    // flattens by naming convention, for example filling CustomerName from
                    // Customer.Name, which this stub does not.
                    var sourceProperty = source.GetType().GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance);
                    if (sourceProperty == null || !sourceProperty.CanRead || sourceProperty.GetIndexParameters().Length > 0)
                        continue;
                    value = sourceProperty.GetValue(source, null);
                }
                property.SetValue(destination, Convert(value, property.PropertyType), null);
            }
            return destination;
        }

        private static object Convert(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (FindMap(value.GetType(), type) != null)
                return Map(value, value.GetType(), type, null);
            if (type.IsInstanceOfType(value) && !(value is IList && type.IsGenericType))
                return value;

            var elementType = type.IsGenericType ? type.GetGenericArguments()[0] : null;
            if (value is IEnumerable items && !(value is string) && elementType != null)
            {
                // A new collection of the destination's type, each element converted on its own.
                var list = (IList)Activator.CreateInstance(type.IsInterface ? typeof(List<>).MakeGenericType(elementType) : type);
                foreach (var item in items)
                    list.Add(Convert(item, elementType));
                return list;
            }

            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum)
                return value is string s ? Enum.Parse(target, s) : Enum.ToObject(target, value);
            if (target == typeof(string))
                return value.ToString();
            return System.Convert.ChangeType(value, target);
        }

        internal class TypeMap
        {
            public readonly Dictionary<string, Func<object, object>> Members = new Dictionary<string, Func<object, object>>();
        }
    }
}
