// Stand-in for StructureMap's static ObjectFactory (dropped in StructureMap 4): one process-wide
// StructureMap 4 Container that Initialize replaces and the other members read.
using System;
using System.Collections;

namespace StructureMap
{
    public static class ObjectFactory
    {
        private static IContainer _container = new Container();

        /// <summary>Replaces the container with one built from the given configuration.</summary>
        public static void Initialize(Action<ConfigurationExpression> action)
        {
            _container = new Container(action);
        }

        public static object GetInstance(Type pluginType) => _container.GetInstance(pluginType);

        public static T GetInstance<T>() => _container.GetInstance<T>();

        public static IEnumerable GetAllInstances(Type pluginType) => _container.GetAllInstances(pluginType);

        public static void BuildUp(object target) => _container.BuildUp(target);
    }
}
