/*
 * Builds and caches a compiled constructor delegate for each target type, so repeated creation
 * skips reflection. Each closed combination of the three generic argument types has its own static
 * cache, and TypeToIgnore fills argument slots the constructor does not take. CreateInstance reads
 * the cache and, on a miss, has CacheFunc compile, store and return the delegate before invoking
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

using syntax.ObjectFx.ObjectActivator;

namespace syntax.ObjectFx.ObjectActivator
{
    public static class GenericCachedInstanceFactory<TArg1, TArg2, TArg3>
    {
        private static ConcurrentDictionary<Type, Func<TArg1, TArg2, TArg3, object>> CachedFunctions = new ConcurrentDictionary<Type, Func<TArg1, TArg2, TArg3, object>>();

        public static object CreateInstance(Type type, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            if(CachedFunctions.TryGetValue(type, out var func))
            {
                return func(arg1, arg2, arg3);
            }
            else
            {
                return CacheFunc(type, arg1, arg2, arg3).Invoke(arg1, arg2, arg3);
            }
        }

        private static Func<TArg1, TArg2, TArg3, object> CacheFunc(Type type, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            List<Type> paramTypes = new List<Type>();
            if (typeof(TArg1) != typeof(TypeToIgnore)) paramTypes.Add(typeof(TArg1));
            if (typeof(TArg2) != typeof(TypeToIgnore)) paramTypes.Add(typeof(TArg2));
            if (typeof(TArg3) != typeof(TypeToIgnore)) paramTypes.Add(typeof(TArg3));

            List<ParameterExpression> paramExpressions = new List<ParameterExpression>()
            {
                    Expression.Parameter(typeof(TArg1)),
                    Expression.Parameter(typeof(TArg2)),
                    Expression.Parameter(typeof(TArg3))
            };

            ConstructorInfo ctor = type.GetConstructor(paramTypes.ToArray());
            // The constructor gets only the leading parameters while the lambda still takes all
            // three, so <string, TypeToIgnore, TypeToIgnore> passes just the string.
            List<ParameterExpression> ctorParamArgs = paramExpressions.Take(paramTypes.Count).ToList();
            Func<TArg1, TArg2, TArg3, Object> func = Expression.Lambda<Func<TArg1, TArg2, TArg3, object>>
            (Expression.Convert(Expression.New(ctor, ctorParamArgs), typeof(object)), paramExpressions).Compile();

            // If another thread cached this type first, TryAdd keeps that delegate and this call
            // still returns its own.
            CachedFunctions.TryAdd(type, func);

            return func;
        }
    }

    public sealed class TypeToIgnore { }
}
