/*
 * Declares an activator that keeps a string-keyed cache of types and registers and looks up types
 * under a key prefix. It creates instances either from a Type with up to three typed arguments, or
 * from a type or type name together with a configuration and a loose argument array.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace syntax.ObjectFx.ObjectActivator
{
    public interface ICachedInstanceActivator
    {
        TypeCacheConcurrenDictionary<string, Type> TypeCache { get; }
        List<Type> AutoConfigureTypes(CachedInstanceActivatorConfiguration config);
        object CreateInstance(Type type);
        object CreateInstance<TArg1, TArg2, TArg3>(Type type, TArg1 arg1, TArg2 arg2, TArg3 arg3);
        object CreateInstance<TArg1, TArg2>(Type type, TArg1 arg1, TArg2 arg2);
        object CreateInstance<TArg1>(Type type, TArg1 arg1);
        object CreateInstanceByType(Type instanceType, string keyPrefix, CachedInstanceActivatorConfiguration config, params object[] args);
        object CreateInstanceByType<T>(string keyPrefix, CachedInstanceActivatorConfiguration config, params object[] args);
        object CreateInstanceByTypeName(string keyPrefix, string typeName, bool isTypeNameFullyQualified, CachedInstanceActivatorConfiguration config, string assemblyName, string implementedInterfaceName, params object[] args);
        /// <summary>
        /// These overloads find the type by name, by Type or by generic argument, each under a key
        /// prefix.
        /// </summary>
        Type GetRegisteredType(string keyPrefix, string typeName);
        Type GetRegisteredType(string keyPrefix, Type instanceType);
        Type GetRegisteredType<T>(string keyPrefix);
        /// <summary>
        /// implementedInterfaceName comes before assemblyName here, the reverse of the order in
        /// CreateInstanceByTypeName.
        /// </summary>
        Type RegisterType(string keyPrefix, string typeName, bool isClassNameFullyQualified, string implementedInterfaceName, string assemblyName, CachedInstanceActivatorConfiguration config);
    }
}
