/*
 * Holds one instance per type, keyed by the exact type argument, with every access under a lock.
 * Registering a type again replaces its instance, and resolving a type that was never registered
 * throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;

namespace IronCity.Common
{
    public static class IoC
    {
        static readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static void Register<T>(T instance)
        {
            lock (_instances)
            {
                _instances[typeof(T)] = instance;
            }
        }

        public static T Resolve<T>()
        {
            lock (_instances)
            {
                return (T)_instances[typeof(T)];
            }
        }
    }
}
