/*
 * Registers in a StructureMap container every type in an assembly that derives from or implements
 * T. The public overloads take either a ConfigurationExpression or a Registry and default the
 * assembly to T's own. Each (implementation, service) pair from GetAllTypes becomes a
 * For(service).Use(implementation) registration. The resulting instance is then passed to the
 * optional configure callback.
 */
using StructureMap;
using StructureMap.Configuration.DSL;
using StructureMap.Pipeline;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Gardanix.Galileo.Library
{
    public static class StructureMapExtensions
    {
        public static void ConfigureAssembly<T>(this ConfigurationExpression exp, Action<ConfiguredInstance> configure = null, bool includeAllInterfaces = false)
        {
            exp.ConfigureAssembly<T>(typeof(T).Assembly, configure, includeAllInterfaces);
        }

        public static void ConfigureAssembly<T>(this ConfigurationExpression exp, Assembly assembly, Action<ConfiguredInstance> configure = null, bool includeAllInterfaces = false)
        {
            // A no-op default lets the registration lambda call configure unconditionally.
            if (configure == null) configure = instance => { };

            assembly.ConfigureAssembly<T>(t => configure(exp.For(t.Item2).Use(t.Item1)), includeAllInterfaces);
        }

        public static void ConfigureAssembly<T>(this Registry reg, Action<ConfiguredInstance> configure = null, bool includeAllInterfaces = false)
        {
            reg.ConfigureAssembly<T>(typeof(T).Assembly, configure, includeAllInterfaces);
        }

        public static void ConfigureAssembly<T>(this Registry reg, Assembly assembly, Action<ConfiguredInstance> configure = null, bool includeAllInterfaces = false)
        {
            if (configure == null) configure = instance => { };

            assembly.ConfigureAssembly<T>(t => configure(reg.For(t.Item2).Use(t.Item1)), includeAllInterfaces);
        }

        private static void ConfigureAssembly<T>(this Assembly assembly, Action<Tuple<Type, Type>> configure, bool includeAllInterfaces = false)
        {
            if (configure == null)
                throw new ArgumentNullException("configure");

            foreach (var t in GetAllTypes<T>(assembly, includeAllInterfaces))
            {
                configure(t);
            }
        }

        private static IEnumerable<Tuple<Type, Type>> GetAllTypes<T>(this Assembly assembly, bool includeAllInterfaces)
        {
            // T itself never matches, since a type is neither its own subclass nor among its own
            // interfaces. Each matching type is first registered as itself.
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(T)) || t.GetInterfaces().Contains(typeof(T))).ToList())
            {
                yield return Tuple.Create(type, type);

                // With this flag set, every interface of the type is registered, not only T.
                if (includeAllInterfaces)
                {
                    foreach (var interfaceType in type.GetInterfaces())
                        yield return Tuple.Create(type, interfaceType);
                }
            }
        }
    }
}
