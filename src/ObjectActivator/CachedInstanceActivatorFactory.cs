/*
 * Resolves types by name from configured assembly files into a shared cache and creates instances
 * of them. Registration runs through AutoConfigureTypes, which reads the InstanceActivatorCache
 * section of appsettings.json (or a configuration passed in), loads each listed assembly and
 * stores the matching types under a key made of a prefix and the short type name.
 * CreateInstanceByTypeName looks types up in that cache and, on a miss, registers them on demand
 * under a single lock. Creation with up to three non-null arguments uses a compiled delegate per
 * combination of target type and argument runtime types, which calls the generic CreateInstance
 * overload; other argument lists fall back to Activator.CreateInstance. Errors are logged through
 * Serilog and rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace syntax.ObjectFx.ObjectActivator;

/// <summary>
/// All state is static and shared across the process; registration paths take oLock, while plain
/// lookups read the concurrent caches without it.
/// </summary>
public static class CachedInstanceActivatorFactory
{
    /// <summary>
    /// Maps a key made of the prefix, a dot and the short type name to the registered type:
    /// "Svc.OrderService", or just "OrderService" when the prefix is empty. Its IsInitialized flag
    /// is set by AutoConfigureTypes after a pass.
    /// </summary>
    public static TypeCacheConcurrenDictionary<string, Type> TypeCache { get; } = new();

    /// <summary>
    /// Compiled creation delegates, keyed by the target type and the runtime types of the three
    /// argument slots, with TypeToIgnore in any slot that has no argument.
    /// </summary>
    private static readonly ConcurrentDictionary<Tuple<Type, Type, Type, Type>, CreateDelegate> ActivatorFunctionCache = new ();
    /// <summary>
    /// Names of types whose assembly failed to load or that matched no type.
    /// CreateInstanceByTypeName returns null for these without retrying, and RegisterType skips
    /// on-demand configuration for them.
    /// </summary>
    private static readonly ConcurrentBag<string> FailedTypes = new ();
    /// <summary>
    /// Latched by the first AutoConfigureTypes call that supplies a non-null value; later
    /// configurations cannot change it.
    /// </summary>
    private static AutoConfigurationMode? AutoConfigMode = null;
    /// <summary>
    /// Serializes on-demand registration so that one thread at a time configures a missing type.
    /// </summary>
    private static object oLock = new object();
    /// <summary>
    /// Built once by GetConfiguration and reused, so the directory given on the first call wins.
    /// </summary>
    private static IConfiguration? Configuration;
    /// <summary>
    /// Latched like AutoConfigMode: the first non-null value seen by AutoConfigureTypes is kept.
    /// </summary>
    private static bool? AutoConfigure;

    /// <summary>
    /// Parameterless creation: TypeToIgnore fills all three generic slots and null is passed for
    /// each argument.
    /// </summary>
    public static object CreateInstance(Type type)
    {
        try
        {
            return GenericCachedInstanceFactory<TypeToIgnore, TypeToIgnore, TypeToIgnore>.CreateInstance(type, null, null, null);
        }
        catch (Exception ex)
        {
            // Class and method names come from reflection on the running method; the exception is
            // rethrown unchanged after logging.
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// TArg1 is the compile-time type chosen by the caller, or by a delegate compiled in CacheFunc;
    /// the unused slots get TypeToIgnore.
    /// </summary>
    public static object CreateInstance<TArg1>(Type type, TArg1 arg1)
    {
        try
        {
            return GenericCachedInstanceFactory<TArg1, TypeToIgnore, TypeToIgnore>.CreateInstance(type, arg1, null, null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }
    }

    public static object CreateInstance<TArg1, TArg2>(Type type, TArg1 arg1, TArg2 arg2)
    {
        try
        {
            return GenericCachedInstanceFactory<TArg1, TArg2, TypeToIgnore>.CreateInstance(type, arg1, arg2, null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// This is the only public member with four parameters. CacheFunc finds it by that count and
    /// closes it over runtime argument types, so adding another public four-parameter
    /// CreateInstance would make that lookup throw.
    /// </summary>
    public static object CreateInstance<TArg1, TArg2, TArg3>(Type type, TArg1 arg1, TArg2 arg2, TArg3 arg3)
    {
        try
        {
            return GenericCachedInstanceFactory<TArg1, TArg2, TArg3>.CreateInstance(type, arg1, arg2, arg3);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Reads the cache without registering anything and returns null when the key is absent.
    /// </summary>
    public static Type? GetRegisteredType(string keyPrefix, string typeName)
    {
        try
        {
            // A dot is added after a non-empty prefix unless it already ends in one: ("Svc",
            // "Foo") and ("Svc.", "Foo") both give "Svc.Foo", while ("", "Foo") gives "Foo". The
            // type name is used as given, without shortening.
            string dictKey = (((string.IsNullOrEmpty(keyPrefix) || keyPrefix.EndsWith(".")) ? keyPrefix : $"{keyPrefix}.")) + typeName;
            TypeCache.TryGetValue(dictKey, out Type? instanceType);

            return instanceType;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }
    }

    public static Type? GetRegisteredType(string keyPrefix, Type instanceType)
    {
        // The short name without the namespace is appended to the prefix, matching the key that
        // registration stores.
        var implementationTypeName = instanceType.Name;

        return GetRegisteredType(keyPrefix, implementationTypeName);
    }

    public static Type? GetRegisteredType<T>(string keyPrefix)
    {
        return GetRegisteredType(keyPrefix, typeof(T));
    }

    /// <summary>
    /// Loads the assembly from a file path before registering. If loading fails, the type name is
    /// marked as failed and the error is logged and rethrown.
    /// </summary>
    public static Type? RegisterType(string keyPrefix, string typeName, bool isClassNameFullyQualified, string implementedInterfaceName, string assemblyName, CachedInstanceActivatorConfiguration? config)
    {
        Assembly? assembly = null;
        try
        {
            assembly = Assembly.LoadFrom(assemblyName);
        }
        catch (Exception ex)
        {
            if (!FailedTypes.Contains(typeName))
            {
                FailedTypes.Add(typeName);
            }
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }
        
        return RegisterType(keyPrefix, typeName, isClassNameFullyQualified, implementedInterfaceName, assembly, config);
    }

    /// <summary>
    /// Returns the cached type if there is one. On a miss, under oLock, it either runs a
    /// configuration pass that includes this type or, when no pass is allowed, scans the given
    /// assembly itself and registers the first match.
    /// </summary>
    private static Type? RegisterType(string keyPrefix, string typeName, bool isTypeNameFullyQualified, string implementedInterfaceName, Assembly? assembly, CachedInstanceActivatorConfiguration? 
        config)
    {
        if (assembly == null)
        {
            Log.Error("Error in {Class}::{Method}: Assembly {AssemblyName} is null - not registered",
                MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                MethodBase.GetCurrentMethod()?.Name, "---");
        }
        Type? instanceType = null;
        string? assemblyName = Path.GetFileName(assembly.Location);
        try
        {
            // For a fully qualified name only the part after the last dot is used: prefix "Svc"
            // with "My.Ns.Foo" gives "Svc.Foo". A name without dots stays whole, because
            // LastIndexOf returns -1 and Substring(0) keeps everything.
            string dictKey = (((string.IsNullOrEmpty(keyPrefix) || keyPrefix.EndsWith(".")) ? keyPrefix : $"{keyPrefix}.")) + ((isTypeNameFullyQualified) ? typeName.Substring(typeName.LastIndexOf(".") + 1) : typeName);

            TypeCache.TryGetValue(dictKey, out instanceType);
            if (instanceType == null)
            {
                Log.Warning("{Class}::{Method}: Type {TypeName} not registered", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, typeName);
                lock (oLock)
                {
                    // A pass runs when nothing has been configured yet, or in ConfigureAsNeeded
                    // mode for a name not already marked failed. Otherwise control falls through
                    // to the direct assembly scan below.
                    if (!TypeCache.IsInitialized || ((AutoConfigMode == AutoConfigurationMode.ConfigureAsNeeded) && !FailedTypes.Contains(typeName)))
                    {
                        // With no configuration given, one is built that lists only this
                        // assembly's file name and this type, filtered by the interface name
                        // when there is one. An existing configuration is extended with the same
                        // entry instead.
                        if (config == null)
                            config = new CachedInstanceActivatorConfiguration(CachedInstanceActivatorType.Instance, null, false,
                                new List<AssemblyToRegister> { new AssemblyToRegister { AssemblyNames = new string[] { assemblyName }, TypesToRegister = new TypeToRegister[] { new TypeToRegister { Name = typeName, RegistryKeyPrefix = keyPrefix, IncludedImplementations = string.IsNullOrEmpty(implementedInterfaceName) ? null : new TypeImplementationProperties[] { new TypeImplementationProperties { Name = implementedInterfaceName } } } } } });
                        else
                            config.UpdateCacheConfigurationRegistry(assemblyName, keyPrefix, typeName, implementedInterfaceName);

                        // The pass runs while oLock is held, so other threads that miss wait until
                        // it finishes.
                        AutoConfigureTypes(config);
                        // The result is whatever the pass stored under the key, which may still be
                        // null.
                        TypeCache.TryGetValue(dictKey, out instanceType);

                        return instanceType;
                    }
                }
            }
            else
            {
                Log.Debug("{Class}::{Method}: Type {TypeName} already registered", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, typeName);
                return instanceType;
            }

            // Direct scan: the first type matching the name and interface wins. If none matches,
            // the null is handled by the three-argument RegisterType.
            instanceType = GetTypeByName(typeName, isTypeNameFullyQualified, implementedInterfaceName, assembly).FirstOrDefault();

            return RegisterType(keyPrefix, instanceType, typeName);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Adds a type under the prefix plus its short Name; a null type marks typeName as failed and
    /// returns null. TryAdd leaves an existing entry with the same key in place, so the first
    /// registration wins, yet the given type is still returned.
    /// </summary>
    private static Type? RegisterType(string keyPrefix, Type? type, string typeName)
    {
        if (type == null)
        {
            if (!FailedTypes.Contains(typeName))
            {
                FailedTypes.Add(typeName);
            }
            Log.Warning("{Class}::{Method}: Type is null - not registered", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name);
            return null;
        }

        try
        {
            string dictKey = (((string.IsNullOrEmpty(keyPrefix) || keyPrefix.EndsWith(".")) ? keyPrefix : $"{keyPrefix}.")) + type.Name;

            TypeCache.TryAdd(dictKey, type);
        }
        catch (Exception ex)
        {
            if (!FailedTypes.Contains(typeName))
            {
                FailedTypes.Add(typeName);
            }
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }

        return type;
    }

    /// <summary>
    /// Create object by type name
    /// </summary>
    /// <param name="keyPrefix">Optional prefix for cached type</param>
    /// <param name="typeName">Type Name</param>
    /// <param name="isTypeNameFullyQualified">True if type name is full name of type with namespace</param>
    /// <param name="config">Instance Activator Configuration</param>
    /// <param name="assemblyName">Assenmbly name containing definition</param>
    /// <param name="implementedInterfaceName">The implemented interface name.</param>
    /// <param name="args">args Constructor arguments</param>
    /// <remarks>
    /// Tries to register type if not already cached
    /// </remarks>
    /// <returns>object created from type</returns>
    public static object? CreateInstanceByTypeName(string keyPrefix, string typeName, bool isTypeNameFullyQualified,
        CachedInstanceActivatorConfiguration? config, string assemblyName, string implementedInterfaceName,
        params object[] args)
    {
        try
        {
            // Same key rule as RegisterType: a fully qualified name is cut to the part after its
            // last dot before the prefix is added.
            string dictKey = (((string.IsNullOrEmpty(keyPrefix) || keyPrefix.EndsWith(".")) ? keyPrefix : $"{keyPrefix}.")) +
                          ((isTypeNameFullyQualified) ? typeName.Substring(typeName.LastIndexOf(".") + 1) : typeName);
            
            // A cache hit skips the lock and goes straight to creation.
            if (!TypeCache.TryGetValue(dictKey, out Type? instanceType))
            {
                lock (oLock)
                {
                    // A name already marked failed gives null at once, without touching any
                    // assembly.
                    if (FailedTypes.Contains(typeName))
                    {
                        return null;
                    }
                    // Outside ConfigureAsNeeded mode, an initialized cache means a full pass has
                    // run, so only the named assembly is loaded and scanned; before initialization
                    // a configuration pass runs instead.
                    if (AutoConfigMode != AutoConfigurationMode.ConfigureAsNeeded)
                    {
                        if (TypeCache.IsInitialized)
                        {
                            Log.Information("{Class}::{Method}: Registration for type \"{TypeName}\" not found... trying to register type from Assembly {Assembly}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, typeName, assemblyName);

                            // An empty assembly name gives null instead of a load attempt.
                            if (string.IsNullOrEmpty(assemblyName)) return null;
                            Assembly assembly = Assembly.LoadFrom(assemblyName);
                            RegisterType(keyPrefix, typeName, isTypeNameFullyQualified, implementedInterfaceName, assembly, config);
                        }
                        else
                        {
                            Log.Information("{Class}::{Method}: Registration for type \"{TypeName}\" not found... trying to auto-register types", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, typeName);
                            if (config == null)
                                config = new CachedInstanceActivatorConfiguration(CachedInstanceActivatorType.Instance, null, false,
                                    new List<AssemblyToRegister> { new AssemblyToRegister { AssemblyNames = new string[] { assemblyName }, TypesToRegister = new TypeToRegister[] { new TypeToRegister { Name = typeName, RegistryKeyPrefix = keyPrefix, IncludedImplementations = string.IsNullOrEmpty(implementedInterfaceName) ? null : new TypeImplementationProperties[] { new TypeImplementationProperties { Name = implementedInterfaceName } } } } } });
                            else
                                config.UpdateCacheConfigurationRegistry(assemblyName, keyPrefix, typeName, implementedInterfaceName);
                            
                            AutoConfigureTypes(config);
                        }
                    }
                    else
                    {
                        // In ConfigureAsNeeded mode the assembly is loaded and handed to
                        // RegisterType, which may itself run a configuration pass for the missing
                        // name.
                        Log.Information("{Class}::{Method}: Registration for type \"{TypeName}\" not found... trying to register type from Assembly {Assembly}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, typeName, assemblyName);

                        if (string.IsNullOrEmpty(assemblyName)) return null;
                        Assembly assembly = Assembly.LoadFrom(assemblyName);
                        RegisterType(keyPrefix, typeName, isTypeNameFullyQualified, implementedInterfaceName, assembly, config);
                    }
                }
            }

            // The key is read again because any branch above may have filled it; a registration
            // that found nothing without throwing shows up here as null.
            TypeCache.TryGetValue(dictKey, out instanceType);

            if (instanceType == null)
            {
                Log.Warning("{Class}::{Method}: Instance Activation: {TypePrefix}:{TypeName} isn't present in TypeCache ({TypeCacheCount} entries checked)", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, keyPrefix, typeName, TypeCache.Count);

                return null;
            }

            // The arguments go to the private creation routine, which picks a compiled delegate or
            // reflection.
            return CreateInstance(instanceType, args);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name, MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Shortcut for CreateInstanceByType with typeof(T).
    /// </summary>
    public static object? CreateInstanceByType<T>(string keyPrefix, CachedInstanceActivatorConfiguration? config, params object[] args)
    {
        return CreateInstanceByType(typeof(T), keyPrefix, config, args);
    }

    public static object? CreateInstanceByType(Type instanceType, string keyPrefix, CachedInstanceActivatorConfiguration? config, params object[] args)
    {
        var implementationTypeName = instanceType.FullName;
        string? implementationInterfaceName = null;
        string assemblyName = string.Empty;
        // The full name is marked as fully qualified, so the lookup key is built from the part
        // after its last dot.
        bool isTypeNameFullyQualified = true;

        return
            CreateInstanceByTypeName(keyPrefix, implementationTypeName, isTypeNameFullyQualified, config, assemblyName, implementationInterfaceName, args);
    }

    /// <summary>
    /// Chooses how to construct. Null args means no arguments. More than three arguments, or a null
    /// among the first three, goes through Activator.CreateInstance, because a null has no runtime
    /// type for the key. All other cases use a compiled delegate.
    /// </summary>
    private static object? CreateInstance(Type type, params object[] args)
    {
        try
        {
            if (args == null)
            {
                return CreateInstance(type);
            }
            if (args.Length > 3 || (args.Length != 0 && args[0] == null) || (args.Length > 1 && args[1] == null) || (args.Length > 2 && args[2] == null))
            {
                return System.Activator.CreateInstance(type, args);
            }
            // Missing slots stay null and are keyed as TypeToIgnore. For args {"abc", 5} the key
            // is (type, String, Int32, TypeToIgnore), and the delegate calls
            // CreateInstance<String, Int32, TypeToIgnore>.
            var arg1 = (args.Length == 0) ? null : args[0];
            var arg2 = (args.Length > 1) ? args[1] : null;
            var arg3 = (args.Length > 2) ? args[2] : null;
            var key = Tuple.Create(type, arg1?.GetType() ?? typeof(TypeToIgnore), arg2?.GetType() ?? typeof(TypeToIgnore), arg3?.GetType() ?? typeof(TypeToIgnore));

            // A hit reuses the compiled delegate; on a miss CacheFunc builds one and stores it. If
            // two threads miss together, both may compile, and TryAdd keeps the one stored first.
            if (ActivatorFunctionCache.TryGetValue(key, out CreateDelegate? func))
            {
                return func(type, arg1, arg2, arg3);
            }
            return CacheFunc(key)(type, arg1, arg2, arg3);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Builds a (Type, object, object, object) delegate that casts each object to the key's
    /// argument type and calls the public generic four-parameter CreateInstance closed over those
    /// types.
    /// </summary>
    private static CreateDelegate CacheFunc(Tuple<Type, Type, Type, Type> key)
    {
        var argTypes = new[] { key.Item1, key.Item2, key.Item3, key.Item4 };

        // GetMethods returns only public methods, so the private params overload is never a
        // candidate; Single requires exactly one public CreateInstance with four parameters.
        var mi = typeof(CachedInstanceActivatorFactory)
            .GetMethods()
            .Where(m => m.Name == "CreateInstance")
            .Where(m => m.GetParameters().Count() == 4)
            .Single()
            .MakeGenericMethod(key.Item2, key.Item3, key.Item4);

        var parameters = new List<ParameterExpression>();
        parameters.Add(Expression.Parameter(typeof(Type)));
        for (int i = 0; i < 3; i++)
        {
            parameters.Add(Expression.Parameter(typeof(object)));
        }

        var arguments = new List<Expression>();
        arguments.Add(parameters[0]);
        for (int i = 1; i < 4; i++)
        {
            // Expression.Convert casts reference types and unboxes value types. The key was built
            // from these values' GetType(), so the casts match the values that produced it.
            arguments.Add(Expression.Convert(parameters[i], argTypes[i]));
        }

        var lambda = Expression.Lambda<CreateDelegate>(Expression.Call(mi, arguments), parameters);
        var func = lambda.Compile();
        ActivatorFunctionCache.TryAdd(key, func);
        return func;
    }

    /// <summary>
    /// Returns every type whose FullName (when fully qualified) or short Name equals className and
    /// which implements implementedInterfaceName when one is given. Types that fail to load are
    /// dropped, and any other error while listing types leaves the result empty.
    /// </summary>
    private static Type[] GetTypeByName(string className, bool isClassNameFullyQualified, string? implementedInterfaceName, Assembly assembly)
    {
        var returnVal = new List<Type>();
        var allTypes = new List<Type>();

        if (assembly == null)
        {
            return returnVal.ToArray();
        }

        try
        {
            allTypes = assembly.GetTypes().ToList();
        }
        catch (ReflectionTypeLoadException ex)
        {
            allTypes = ex.Types.Where(t => t != null).ToList();
        }
        catch (Exception) { }

        for (int i = 0; i < allTypes.Count; i++)
        {
            // The short-name test applies even when isClassNameFullyQualified is true, so either
            // form of the name matches.
            if ((isClassNameFullyQualified && allTypes[i].FullName == className) ||
                (allTypes[i].Name == className))
            {
                var type = allTypes[i];
                // GetInterface finds the interface by name among those the type implements or
                // inherits.
                if (string.IsNullOrEmpty(implementedInterfaceName) || type.GetInterface(implementedInterfaceName) != null)
                {
                    returnVal.Add(type);
                }
            }
        }
        return returnVal.ToArray();
    }

    /// <summary>
    /// appsettings.json is required, so a missing file throws on the first build. Environment
    /// variables are added after it and override its keys.
    /// </summary>
    private static IConfiguration GetConfiguration(string configurationDirectory)
    {
        return Configuration ??= new ConfigurationBuilder()
            .SetBasePath(string.IsNullOrEmpty(configurationDirectory) ? AppDomain.CurrentDomain.BaseDirectory : configurationDirectory)
            .AddJsonFile("appsettings.json", false)
            .AddEnvironmentVariables()
            .Build();
    }

    /// <summary>
    /// Returns the AppSettings section of the shared configuration.
    /// </summary>
    private static IConfigurationSection GetAppSettings(string configurationDirectory)
    {
        return GetConfiguration(configurationDirectory).GetSection("AppSettings");
    }

    /// <summary>
    /// Runs one registration pass and returns every type in the cache, including those registered
    /// by earlier calls.
    /// </summary>
    public static List<Type> AutoConfigureTypes(CachedInstanceActivatorConfiguration? config)
    {
        try
        {
            // An empty configuration directory falls back to the application base directory.
            var configurationDirectory = string.IsNullOrEmpty(config?.ConfigurationDirectory) ? AppDomain.CurrentDomain.BaseDirectory : config.ConfigurationDirectory;
            // With no configuration passed in, the InstanceActivatorCache section is bound. If
            // that section is missing, config stays null and the assembly list below is treated as
            // empty.
            config ??= GetConfiguration(configurationDirectory)?.GetSection(CachedInstanceActivatorConfiguration.ConfigurationSection)?.Get<CachedInstanceActivatorConfiguration>();
            AutoConfigure = (AutoConfigure != null) ? AutoConfigure : config?.AutoConfigure;
            AutoConfigMode = (AutoConfigMode != null) ? AutoConfigMode : config?.AutoConfigurationMode;
            
            Log.Debug("AutoConfigureTypes: Trying to auto-register ObjectActivator types");
            // The scan runs on the first call and on every call in ConfigureAsNeeded mode;
            // otherwise only the initialized flag is set again.
            if (!TypeCache.IsInitialized || AutoConfigMode == AutoConfigurationMode.ConfigureAsNeeded)
            {
                // An explicit IsWebContext wins. When config or that value is null, it is derived
                // from the lower-cased name of the current process. In a web context, assemblies
                // are read from the bin subfolder.
                var configIsWebContext = config is not { IsWebContext: not null } ? CachedInstanceActivatorConfiguration.GetIsWebContextFromString(System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToLower()) : config.IsWebContext;

                RegisterTypesFromAssemblyList(Path.Combine(configurationDirectory, configIsWebContext == true ? "bin" : string.Empty),
                    config?.TypeActivationDefinitions);
            }

            // Set even when the scan was skipped, so later misses outside ConfigureAsNeeded mode
            // take the direct assembly path.
            TypeCache.IsInitialized = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                MethodBase.GetCurrentMethod()?.Name, ex.Message);
            throw;
        }

        return TypeCache.Values.ToList();
    }

    /// <summary>
    /// For each listed assembly file under assemblyDir, finds the types that match each
    /// TypeToRegister entry and registers them under that entry's prefix. Missing files are skipped
    /// with a warning; any other error is logged and rethrown, which stops the whole pass.
    /// </summary>
    private static void RegisterTypesFromAssemblyList(string assemblyDir, List<AssemblyToRegister>? assembliesToRegister)
    {
        int registeredTypeCount = 0;
        foreach (var assemblyToRegister in assembliesToRegister ?? new List<AssemblyToRegister>())
            foreach (var assemblyName in assemblyToRegister.AssemblyNames ?? Array.Empty<string>())
            {
                try
                {
                    var fullPath = Path.Combine(assemblyDir, assemblyName);
                    if (!File.Exists(fullPath))
                    {
                        Log.Warning("AutoConfigureTypes: Assembly {File} could not be loaded: File not found in {Path}", assemblyName, assemblyDir);
                        continue;
                    }

                    Assembly? assembly = Assembly.LoadFrom(fullPath);

                    if (assembly != null)
                    {
                        var allTypes = new List<Type>();
                        try
                        {
                            allTypes = assembly.GetTypes().ToList();
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            // Types that failed to load are dropped. A different error is logged
                            // and leaves the list empty, so nothing from this file matches.
                            allTypes = ex.Types.Where(t => t != null).ToList();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("AutoConfigureTypes: Assembly {File} could not be loaded: {Error}", assemblyName, ex.Message);
                        }

                        // An assembly entry without types is still loaded but registers nothing.
                        var typesToRegister = assemblyToRegister.TypesToRegister ?? Array.Empty<TypeToRegister>();

                        for (int i = 0; i < typesToRegister.Length; i++)
                        {
                            var typeToRegister = typesToRegister[i];
                            try
                            {
                                // An entry without IncludedImplementations, as on-demand
                                // registration builds it when no interface is given, matches the
                                // short form of its own Name as a class name.
                                var includedImplementations = typeToRegister.IncludedImplementations?.Select(implementedType => implementedType.Name).ToArray() ?? new[] { typeToRegister.Name?.Substring(typeToRegister.Name.LastIndexOf(".") + 1) };
                                // In PerImplementedInterfaces mode a type must implement every
                                // listed interface name; in any other mode its own short Name must
                                // be in the list. With ["IRepo","IAudit"], class SqlRepo : IRepo,
                                // IAudit matches only in the first mode. IsInterface and
                                // IsAbstract must also equal the entry's flags.
                                var types = allTypes.Where(type =>
                                    ((typeToRegister.ImplementationCheckMode == TypeImplementationCheckMode.PerImplementedInterfaces && typeToRegister.IncludedImplementations != null && HasAllInterfaces(type,
                                         includedImplementations)) ||
                                     ((typeToRegister.ImplementationCheckMode != TypeImplementationCheckMode.PerImplementedInterfaces || typeToRegister.IncludedImplementations == null) && includedImplementations.Contains(type.Name))) &&
                                    type.IsInterface.Equals(typeToRegister.IsInterface) && type.IsAbstract.Equals(typeToRegister.IsAbstract)).ToList();

                                // Remove any types that are explicitly excluded:
                                if (types != null && types.Any())
                                {
                                    // A type is dropped if it implements any excluded interface
                                    // name and its IsInterface and IsAbstract flags equal that
                                    // entry's. ToList copies the matches first, so types is not
                                    // changed while it is being enumerated.
                                    foreach (var excludeType in types.Where(type => HasAnyInterface(type, typeToRegister.ExcludedImplementations ?? Array.Empty<TypeImplementationProperties>())).ToList() ?? new List<Type>())
                                    {
                                        types.Remove(excludeType);
                                    }
                                }

                                // An entry that matches nothing is logged and skipped, not treated
                                // as an error.
                                if (types == null || !types.Any())
                                {
                                    Log.Warning("AutoConfigureTypes: Registry key prefix {RegistryKeyPrefix} from assembly {File} could not be matched by its properties",
                                        typeToRegister.RegistryKeyPrefix, assemblyName);
                                    continue;
                                }

                                foreach (Type type in types)
                                {
                                    // Counted even when TryAdd keeps an existing entry with the
                                    // same key.
                                    registeredTypeCount++;
                                    RegisterType(typeToRegister.RegistryKeyPrefix, type, type.Name);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "Error in {Class}::{Method}: Error binding Registry key prefix {RegistryKeyPrefix} from Assembly {AssemblyName}",
                                    MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                                    MethodBase.GetCurrentMethod()?.Name, typeToRegister.RegistryKeyPrefix, Path.Combine(assemblyDir, assemblyName));
                                throw;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error in {Class}::{Method}: Error processing Assembly {AssemblyName}", MethodBase.GetCurrentMethod()?.DeclaringType?.Name,
                        MethodBase.GetCurrentMethod()?.Name, Path.Combine(assemblyDir, assemblyName));
                    throw;
                }
            }

        // Throws when a non-empty assembly list registered nothing. Types cached by an earlier
        // pass, or two types sharing one key, make the cache size differ from the number counted
        // in this call, so that is no failure.
        if ((assembliesToRegister ?? new List<AssemblyToRegister>()).Any() && registeredTypeCount == 0)
        {
            var msg = $"Instance activator config not initialized! TypeCache: {TypeCache.Count}."; 
            throw new Exception(msg);
        }
    }

    /// <summary>
    /// True when the type implements some listed interface by name and its own IsInterface and
    /// IsAbstract flags equal that entry's; a null array gives false.
    /// </summary>
    private static bool HasAnyInterface(Type type, TypeImplementationProperties[] implementedTypes)
    {
        if (implementedTypes == null)
            return false;

        foreach (TypeImplementationProperties checkType in implementedTypes)
        {
            if (type.GetInterface(checkType.Name) != null)
            {
                if (type.IsInterface.Equals(checkType.IsInterface))
                {
                    if (type.IsAbstract.Equals(checkType.IsAbstract))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A null or empty list gives false, so PerImplementedInterfaces with no names matches nothing.
    /// With ["IA","IB"], a type implementing only IA counts 1 of 2 and fails.
    /// </summary>
    private static bool HasAllInterfaces(Type type, string[] typeNames)
    {
        if (typeNames == null || !typeNames.Any())
            return false;

        int foundCount = 0;
        foreach (var checkType in typeNames)
        {
            if (type.GetInterface(checkType) != null)
            {
                foundCount++;
            }

        }
        return foundCount == typeNames.Length;
    }

    /// <summary>
    /// Signature of the compiled creation delegates: the Type is passed through to the generic
    /// CreateInstance, and unused slots receive null.
    /// </summary>
    private delegate object CreateDelegate(Type type, object? arg1, object? arg2, object? arg3);
}
