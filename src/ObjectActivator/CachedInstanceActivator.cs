/*
 * Creates objects at runtime from a type or from a registry key made of a prefix and a short type
 * name, and fills that registry by loading assemblies and picking types by name, interfaces and
 * abstract or interface flags. Name-based creation looks the key up in TypeCache, and on a miss it
 * either scans the configured assemblies or loads one given assembly under a shared lock, then
 * looks the key up again. Creation with up to three non-null arguments goes through a compiled
 * delegate cached per argument-type combination, and other calls fall back to reflection.
 * Configuration comes once from appsettings.json plus environment variables, and type names that
 * failed are remembered so they are skipped later.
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

namespace syntax.ObjectFx.ObjectActivator
{
    /// <summary>
    /// Holds all registry and activation state per instance, so two activators never share
    /// registered types, compiled delegates or the failure list.
    /// </summary>
    public class CachedInstanceActivator : ICachedInstanceActivator
    {
        /// <summary>
        /// Set by the first AutoConfigureTypes call that sees a non-null value and kept for the
        /// life of the instance; ConfigureAsNeeded lets later misses rescan even after the cache is
        /// initialized.
        /// </summary>
        private AutoConfigurationMode? AutoConfigMode;
        /// <summary>
        /// Built lazily by GetConfiguration and then reused, so the directory passed on later calls
        /// has no effect.
        /// </summary>
        private IConfiguration Configuration;
        /// <summary>
        /// Set from the configuration on the first AutoConfigureTypes call that carries a value,
        /// and never cleared afterwards.
        /// </summary>
        private bool? AutoConfigure;

        /// <summary>
        /// Maps the target type plus the runtime types of up to three arguments, with TypeToIgnore
        /// in unused slots, to a compiled delegate. For example, creating Foo with ("x", 5) uses
        /// the key (Foo, string, int, TypeToIgnore).
        /// </summary>
        private ConcurrentDictionary<Tuple<Type, Type, Type, Type>, CreateDelegate> ActivatorFunctionCache = new ConcurrentDictionary<Tuple<Type, Type, Type, Type>, CreateDelegate>();
        /// <summary>
        /// Type names whose loading or registration failed; CreateInstanceByTypeName returns null
        /// for them at once, and ConfigureAsNeeded does not rescan for them. Contains runs before
        /// Add only to avoid duplicates, and a duplicate caused by a race has no effect beyond a
        /// repeated entry.
        /// </summary>
        private ConcurrentBag<string> FailedTypes = new ConcurrentBag<string>();

        /// <summary>
        /// Keys are the prefix, a dot when the prefix lacks one, and the short type name;
        /// IsInitialized records whether a full configuration scan has run.
        /// </summary>
        public TypeCacheConcurrenDictionary<string, Type> TypeCache { get; } = new TypeCacheConcurrenDictionary<string, Type>();
        /// <summary>
        /// Serializes registration and scanning so that concurrent misses for the same key do not
        /// load and scan assemblies at the same time.
        /// </summary>
        private object oLock = new object();
        /// <summary>
        /// Shape of every compiled activator: the target type plus three boxed arguments, where
        /// unused slots receive null.
        /// </summary>
        private delegate object CreateDelegate(Type type, object arg1, object arg2, object arg3);

        /// <summary>
        /// Parameterless creation: all three generic slots are closed with TypeToIgnore, so the
        /// factory sees no arguments.
        /// </summary>
        public object CreateInstance(Type type)
        {
            try
            {
                // Exceptions from the factory are logged with class and method name and then
                // rethrown unchanged; every public entry point follows the same pattern.
                return GenericCachedInstanceFactory<TypeToIgnore, TypeToIgnore, TypeToIgnore>.CreateInstance(type, null, null, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The generic argument types, not the runtime types, pick the factory instantiation, so
        /// passing a derived object typed as its base closes the factory over the base type.
        /// </summary>
        public object CreateInstance<TArg1>(Type type, TArg1 arg1)
        {
            try
            {
                return GenericCachedInstanceFactory<TArg1, TypeToIgnore, TypeToIgnore>.CreateInstance(type, arg1, null, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
        }
        public object CreateInstance<TArg1, TArg2>(Type type, TArg1 arg1, TArg2 arg2)
        {
            try
            {
                return GenericCachedInstanceFactory<TArg1, TArg2, TypeToIgnore>.CreateInstance(type, arg1, arg2, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
        }
        public object CreateInstance<TArg1, TArg2, TArg3>(Type type, TArg1 arg1, TArg2 arg2, TArg3 arg3)
        {
            try
            {
                return GenericCachedInstanceFactory<TArg1, TArg2, TArg3>.CreateInstance(type, arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads the registry only and never loads or scans anything, so it returns null until the
        /// type was registered by some other call.
        /// </summary>
        public Type GetRegisteredType(string keyPrefix, string typeName)
        {
            try
            {
                // A null or empty prefix leaves the name alone, a prefix ending in a dot is used
                // as is, and any other prefix gets a dot: "Plugins" with "Foo" gives
                // "Plugins.Foo", and "Plugins." gives the same key.
                var key = (string.IsNullOrEmpty(keyPrefix) || keyPrefix.EndsWith(".") ? keyPrefix : keyPrefix + ".") + typeName;
                TypeCache.TryGetValue(key, out var type);
                return type;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Uses the short name without its namespace as the name part, so the key is "Plugins.Foo"
        /// for type A.B.Foo, as registrations store entries under the short name.
        /// </summary>
        public Type GetRegisteredType(string keyPrefix, Type instanceType)
        {
            var typeName = instanceType.Name;
            return GetRegisteredType(keyPrefix, typeName);
        }

        public Type GetRegisteredType<T>(string keyPrefix)
        {
            return GetRegisteredType(keyPrefix, typeof(T));
        }

        /// <summary>
        /// Loading the assembly is the only step handled here: a load failure records the type name
        /// as failed before the exception is rethrown, which makes later name-based creation for
        /// that name return null without retrying.
        /// </summary>
        public Type RegisterType(string keyPrefix, string typeName, bool isClassNameFullyQualified, string implementedInterfaceName, string assemblyName, CachedInstanceActivatorConfiguration config)
        {
            Assembly assembly = null;
            try
            {
                assembly = Assembly.LoadFrom(assemblyName);
            }
            catch (Exception ex)
            {
                if (!FailedTypes.Contains(typeName))
                    FailedTypes.Add(typeName);
                
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                throw;
            }
            return RegisterType(keyPrefix, typeName, isClassNameFullyQualified, implementedInterfaceName, assembly, config);
        }
        /// <summary>
        /// Returns the cached type when the key already exists. Otherwise, under the lock, it
        /// either runs a configuration scan for this one type or searches the given assembly
        /// directly and registers the first match.
        /// </summary>
        private Type RegisterType(string keyPrefix, string typeName, bool isTypeNameFullyQualified, string implementedInterfaceName, Assembly assembly, CachedInstanceActivatorConfiguration config)
        {
            if (assembly == null)
                Log.Error("Error in {Class}::{Method}: Assembly {AssemblyName} is null - not registered", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, 
                    "---");

            Type type = null;
            string assemblyName = Path.GetFileName(assembly.Location);
            try
            {
                // A fully qualified name is cut to the text after its last dot, so "A.B.Foo" with
                // prefix "Plugins" looks up "Plugins.Foo", which matches the short-name key that
                // registration stores.
                var key = (string.IsNullOrEmpty(keyPrefix) || keyPrefix.EndsWith(".") ? keyPrefix : keyPrefix + ".") + (isTypeNameFullyQualified ? typeName.Substring(typeName.LastIndexOf(".") + 1) : typeName);
                TypeCache.TryGetValue(key, out type);

                if (type == null)
                {
                    Log.Warning("{Class}::{Method}: Type {TypeName} not registered", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, typeName);

                    lock (oLock)
                    {
                        // A scan is chosen before the cache is initialized, or in
                        // ConfigureAsNeeded mode when the name has not failed before; otherwise
                        // control drops to the direct assembly search below.
                        if (!TypeCache.IsInitialized || (AutoConfigMode == AutoConfigurationMode.ConfigureAsNeeded && !FailedTypes.Contains(typeName)))
                        {
                            // Without a caller configuration, a one-entry configuration is built
                            // that names this assembly, prefix and type, and it filters by the
                            // interface only when one was given.
                            if (config == null)
                            {
                                config = new CachedInstanceActivatorConfiguration(
                                    CachedInstanceActivatorType.Static
                                    , null
                                    , false
                                    , new List<AssemblyToRegister>() {
                                    new AssemblyToRegister()
                                    {
                                        AssemblyNames = new string[]{ assemblyName }
                                        , TypesToRegister = new TypeToRegister[]
                                        {
                                            new TypeToRegister()
                                            {
                                                Name = typeName
                                                , RegistryKeyPrefix = keyPrefix
                                                , IncludedImplementations = string.IsNullOrEmpty(implementedInterfaceName)? null : new TypeImplementationProperties[] { new TypeImplementationProperties() { Name = implementedInterfaceName } }                                              
                                             }                                        
                                        }                                  
                                    }
                                    }                                    
                                );
                            }
                            else
                            {
                                // A caller configuration is extended with this type before the
                                // scan, so the same object is changed for the caller as well.
                                config.UpdateCacheConfigurationRegistry(assemblyName, keyPrefix, typeName, implementedInterfaceName);
                            }

                            // Runs inside the lock, and the result is read from the cache
                            // afterwards; the scan may have registered nothing, in which case null
                            // is returned.
                            AutoConfigureTypes(config);

                            TypeCache.TryGetValue(key, out type);
                            return type;
                        }
                    }
                    // Matches by full or short name and the optional interface, and only the first
                    // match is used, so with several matches the order of the assembly's types
                    // decides which one is registered.
                    Type[] types = GetTypeByName(typeName, isTypeNameFullyQualified, implementedInterfaceName, assembly);
                    type = types.FirstOrDefault();
                    return RegisterType(keyPrefix, type, typeName);
                }
                else
                {
                    Log.Debug("{Class}::{Method}: Type {TypeName} already registered", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, typeName);
                    return type;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Adds a type under its short name and returns it; a null type marks typeName as failed
        /// and returns null instead of throwing.
        /// </summary>
        private Type RegisterType(string keyPrefix, Type type, string typeName)
        {
            if (type == null)
            {

                if (!FailedTypes.Contains(typeName))
                    FailedTypes.Add(typeName);

                Log.Warning("{Class}::{Method}: Type is null - not registered", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name);


                return null;
            }
            try
            {
                var key = (string.IsNullOrEmpty(keyPrefix) || keyPrefix.EndsWith(".") ? keyPrefix : keyPrefix + ".") + type.Name;
                // TryAdd keeps the first type stored under a key, so a later type with the same
                // prefix and short name is silently not registered, yet the existing entry stays
                // in place.
                TypeCache.TryAdd(key, type);
            }
            catch (Exception ex)
            {
                if (!FailedTypes.Contains(typeName))
                    FailedTypes.Add(typeName);

                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);

                throw;
            }
            return type;
        }

        /// <summary>
        /// Resolves the key, registers on a miss, looks the key up again, and creates the instance
        /// from args. It returns null when the name failed before, when no assembly name is
        /// available for a direct load, or when the type is still missing.
        /// </summary>
        public object CreateInstanceByTypeName(string keyPrefix, string typeName, bool isTypeNameFullyQualified, CachedInstanceActivatorConfiguration config, string assemblyName, string implementedInterfaceName, params object[] args)
        {
            try
            {
                // Same key rule as registration: "A.B.Foo" marked fully qualified with prefix
                // "Svc" becomes "Svc.Foo".
                var key = (string.IsNullOrEmpty(keyPrefix) || keyPrefix.EndsWith(".") ? keyPrefix : keyPrefix + ".") + (isTypeNameFullyQualified ? typeName.Substring(typeName.LastIndexOf(".") + 1) : typeName);

                if (!TypeCache.TryGetValue(key, out var type))
                {
                    lock (oLock)
                    {
                        // Checked only after a cache miss and inside the lock, so a name that
                        // failed earlier costs no further loading attempts.
                        if (FailedTypes.Contains(typeName))
                            return null;

                        if (AutoConfigMode != AutoConfigurationMode.ConfigureAsNeeded)
                        {
                            // After the first scan, a miss loads the named assembly and registers
                            // from it directly, instead of repeating the full configuration scan.
                            if (TypeCache.IsInitialized)
                            {
                                Log.Information("{Class}::{Method}: Registration for type \"{TypeName}\" not found... trying to register type from Assembly {Assembly}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, typeName, assemblyName);

                                // CreateInstanceByType always passes an empty assembly name, so on
                                // this path a type that is not already cached yields null.
                                if (string.IsNullOrEmpty(assemblyName))
                                    return null;

                                var assembly = Assembly.LoadFrom(assemblyName);
                                RegisterType(keyPrefix, typeName, isTypeNameFullyQualified, implementedInterfaceName, assembly, config);
                            }
                            else
                            {
                                Log.Information("{Class}::{Method}: Registration for type \"{TypeName}\" not found... trying to auto-register types", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, typeName);

                                // Before initialization a missing configuration is built for just
                                // this type, and the scan below marks the cache as initialized
                                // whatever it finds.
                                if (config == null)
                                {
                                    config = new CachedInstanceActivatorConfiguration(
                                        CachedInstanceActivatorType.Static
                                        , null
                                        , false
                                        , new List<AssemblyToRegister>() { 
                                        new AssemblyToRegister()
                                        {
                                            AssemblyNames = new string[]{ assemblyName }
                                            , TypesToRegister = new TypeToRegister[]
                                            {
                                                new TypeToRegister()
                                                { 
                                                    Name = typeName
                                                    , RegistryKeyPrefix = keyPrefix
                                                    , IncludedImplementations = string.IsNullOrEmpty(implementedInterfaceName)? null : new TypeImplementationProperties[] { new TypeImplementationProperties() { Name = implementedInterfaceName } }
                                                    

                                                }
                                            }                                     
                                        }
                                        }
                                    );

                                }
                                else
                                {
                                    config.UpdateCacheConfigurationRegistry(assemblyName, keyPrefix, typeName, implementedInterfaceName);
                                }
                                AutoConfigureTypes(config);
                            }
                        }
                        else
                        {
                            // In ConfigureAsNeeded mode the direct load runs even before
                            // initialization, and the private RegisterType may still decide to run
                            // a scan itself.
                            Log.Information("{Class}::{Method}: Registration for type \"{TypeName}\" not found... trying to register type from Assembly {Assembly}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, typeName, assemblyName);

                            if (string.IsNullOrEmpty(assemblyName))
                                return null;

                            var assembly = Assembly.LoadFrom(assemblyName);
                            RegisterType(keyPrefix, typeName, isTypeNameFullyQualified, implementedInterfaceName, assembly, config);
                        }
                    }
                }
                // Read again after registration because the branches above do not return the type;
                // the read also covers another thread having registered it while this one waited
                // for the lock.
                TypeCache.TryGetValue(key, out type);
                if (type == null)
                {
                    // The log records how many entries the cache holds, which helps to tell an
                    // empty registry apart from a wrong key.
                    Log.Warning("{Class}::{Method}: Instance Activation: {TypePrefix}:{TypeName} isn't present in TypeCache ({TypeCacheCount} entries checked)", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, keyPrefix, typeName, TypeCache.Count);
                    return null;
                }
                // Dispatches through the private params overload, which chooses between the
                // compiled-delegate path and reflection.
                return CreateInstance(type, args);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
        }

        public object CreateInstanceByType<T>(string keyPrefix, CachedInstanceActivatorConfiguration config, params object[] args)
        {
            return CreateInstanceByType(typeof(T), keyPrefix, config, args);
        }
        /// <summary>
        /// The full name is passed as fully qualified with no assembly and no interface filter, so
        /// only the key prefix plus the short name decides the lookup.
        /// </summary>
        public object CreateInstanceByType(Type instanceType, string keyPrefix, CachedInstanceActivatorConfiguration config, params object[] args)
        {
            var typeName = instanceType.FullName;
            var assemblyName = string.Empty;
            string interfaceName = null;
            var isFullyQualifiedName = true;
            return CreateInstanceByTypeName(keyPrefix, typeName, isFullyQualifiedName, config, assemblyName, interfaceName, args);
        }

        /// <summary>
        /// A null args array means no arguments. Up to three non-null arguments use a compiled
        /// delegate keyed by their runtime types, and everything else goes to
        /// Activator.CreateInstance.
        /// </summary>
        private object CreateInstance(Type type, params object[] args)
        {
            try
            {
                if (args == null)
                    return CreateInstance(type);

                // The loop returns through reflection when there are more than three arguments or
                // when any of the first three is null, because a null has no runtime type to form
                // the cache key. For example, ["a", null] returns at i = 1.
                for (int i = 0; i < 3; i++)
                {
                    if (args.Length > 3 || args.Length > i && args[i] == null)
                        return System.Activator.CreateInstance(type, args);                    
                }

                // Missing slots become null and are later converted to TypeToIgnore-typed
                // parameters, matching the TypeToIgnore entries in the key.
                object arg1 = args.Length > 0 ? args[0] : null;
                object arg2 = args.Length > 1 ? args[1] : null;
                object arg3 = args.Length > 2 ? args[2] : null;
                var key = Tuple.Create(type, arg1?.GetType() ?? typeof(TypeToIgnore), arg2?.GetType() ?? typeof(TypeToIgnore), arg3?.GetType() ?? typeof(TypeToIgnore));
                // On a miss CacheFunc compiles and stores the delegate; two threads missing at
                // once may both compile, and TryAdd keeps only the first delegate while each
                // caller uses its own.
                return (ActivatorFunctionCache.TryGetValue(key, out var @delegate) ? @delegate : CacheFunc(key))(type, arg1, arg2, arg3);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds a lambda taking a Type and three objects, converts each object to the matching
        /// argument type from the key, and compiles a call expression on the closed generic
        /// overload.
        /// </summary>
        private CreateDelegate CacheFunc(Tuple<Type, Type, Type, Type> key)
        {
            Type[] argTypes = { key.Item1, key.Item2, key.Item3, key.Item4 };

            // Picks the one public CreateInstance with four parameters, that is the three-argument
            // generic overload, and closes it over the key's argument types; Single throws if that
            // overload is not unique.
            var gmi = typeof(CachedInstanceActivator).GetMethods().Where(m => m.Name == "CreateInstance").Where(m => m.GetParameters().Count() == 4).Single().MakeGenericMethod(key.Item2, key.Item3, key.Item4);

            var parameters = new List<ParameterExpression>() { Expression.Parameter(typeof(Type)) };

            for (var i = 0; i < 3; i++)
                parameters.Add(Expression.Parameter(typeof(object)));

            var arguments = new List<Expression>
            {
                parameters[0]
            };

            // Index 0 is the Type parameter and is passed through unchanged; indexes 1 to 3 are
            // unboxed or cast to the runtime types recorded in the key.
            for (var i = 1; i < 4; i++)
                arguments.Add(Expression.Convert(parameters[i], argTypes[i]));

            var body = Expression.Call(Expression.Constant(this), gmi, arguments);
            var @delegate = Expression.Lambda<CreateDelegate>(body, parameters).Compile();

            // The delegate is returned even when another thread stored one first, since both do
            // the same work.
            ActivatorFunctionCache.TryAdd(key, @delegate);
            return @delegate;
        }

        /// <summary>
        /// Returns every type whose name matches and that implements the optional interface; a null
        /// assembly or one whose types cannot be read gives an empty array.
        /// </summary>
        private Type[] GetTypeByName(string className, bool isClassNameFullyQualified, string implementedInterfaceName, Assembly assembly)
        {
            var matchingTypes = new List<Type>();
            IList<Type> assemblyTypes = new List<Type>();

            if (assembly == null)
                return matchingTypes.ToArray();

            try
            {
                assemblyTypes = assembly.GetTypes().ToList();
            }
            catch (ReflectionTypeLoadException e)
            {
                // When some types fail to load, the ones that did load are still searched, and the
                // null slots are dropped.
                assemblyTypes = e.Types.Where(t => t != null).ToList();
            }
            catch (Exception) { }


            for (int i = 0; i < assemblyTypes.Count; i++)
            {
                // Because && binds tighter than ||, a match on the short name is always accepted:
                // "Foo" matches A.B.Foo even when the name is flagged as fully qualified.
                if (isClassNameFullyQualified && assemblyTypes[i].FullName == className
                    || assemblyTypes[i].Name == className)
                {
                    var type = assemblyTypes[i];

                    // Type.GetInterface matches by interface name, so an empty or null interface
                    // name disables this filter.
                    if (string.IsNullOrEmpty(implementedInterfaceName) || type.GetInterface(implementedInterfaceName) != null)
                        matchingTypes.Add(type);
                }
            }
            return matchingTypes.ToArray();
        }

        private IConfiguration GetConfiguration(string configurationDirectory)
        {
            // The JSON file is required, so a missing appsettings.json throws when the
            // configuration is built; environment variables are added later and override JSON
            // values with the same key.
            Configuration = Configuration ?? new ConfigurationBuilder()
            .SetBasePath(string.IsNullOrEmpty(configurationDirectory) ? AppDomain.CurrentDomain.BaseDirectory : configurationDirectory)
            .AddJsonFile("appsettings.json", false)
            .AddEnvironmentVariables()
            .Build();

            return Configuration;
        }

        /// <summary>
        /// Returns the AppSettings section of the same cached configuration.
        /// </summary>
        private IConfigurationSection GetAppSettings(string configurationDirectory)
        {
            return GetConfiguration(configurationDirectory).GetSection("AppSettings");
        }

        /// <summary>
        /// Loads settings when no configuration is given, records the mode flags once, scans the
        /// configured assemblies when needed, marks the cache initialized and returns every type
        /// registered so far.
        /// </summary>
        public List<Type> AutoConfigureTypes(CachedInstanceActivatorConfiguration config)
        {
            try
            {
                // A missing or empty directory falls back to the application base directory, which
                // is also where appsettings.json is read from when no configuration is given.
                var configurationDirectory = string.IsNullOrEmpty(config?.ConfigurationDirectory) ? AppDomain.CurrentDomain.BaseDirectory : config.ConfigurationDirectory;

                // Binds the InstanceActivatorCache section; when that section is absent the
                // configuration stays null and nothing is scanned.
                if (config == null)
                    config = GetConfiguration(configurationDirectory)?.GetSection(CachedInstanceActivatorConfiguration.ConfigurationSection)?.Get<CachedInstanceActivatorConfiguration>();

                // The ??= operator keeps the first non-null value, so a configuration passed later
                // cannot change the mode once it is set.
                AutoConfigure ??= config?.AutoConfigure;
                AutoConfigMode ??= config?.AutoConfigurationMode;

                Log.Debug("AutoConfigureTypes: Trying to auto-register ObjectActivator types");

                if (!TypeCache.IsInitialized || AutoConfigMode == AutoConfigurationMode.ConfigureAsNeeded)
                {
                    // An explicit IsWebContext wins; otherwise the lower-cased name of the current
                    // process decides.
                    var isWebContext = ((config?.IsWebContext) == null) ? CachedInstanceActivatorConfiguration.GetIsWebContextFromString(System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToLower()) : config.IsWebContext;

                    // Web hosts load assemblies from the bin subfolder of the directory; other
                    // hosts load them from the directory itself.
                    var assemblyDirectory = Path.Combine(configurationDirectory, isWebContext == true ? "bin" : string.Empty);

                    RegisterTypesFromAssemblyList(assemblyDirectory, config?.TypeActivationDefinitions);
                }
                // Set even when the scan is skipped or registers nothing, so a first empty scan
                // still switches later misses to direct loading unless the mode is
                // ConfigureAsNeeded.
                TypeCache.IsInitialized = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw;
            }
            return TypeCache.Values.ToList();
        }
        /// <summary>
        /// Loads each listed assembly file, selects types for every registration entry, removes
        /// excluded ones, and registers the rest under the entry's prefix. Any error in an entry
        /// stops the whole run by rethrowing.
        /// </summary>
        private void RegisterTypesFromAssemblyList(string assemblyDir, List<AssemblyToRegister> assembliesToRegister)
        {
            var registeredTypeCount = 0;

            foreach (var assemblyToRegister in assembliesToRegister ?? new List<AssemblyToRegister>())
            {
                foreach (var assemblyName in assemblyToRegister.AssemblyNames ?? Array.Empty<string>())
                {
                    try
                    {
                        string assemblyPath = Path.Combine(assemblyDir, assemblyName);

                        // A missing file only logs a warning and moves on to the next assembly
                        // name.
                        if (!File.Exists(assemblyPath))
                        {
                            Log.Warning("AutoConfigureTypes: Assembly {File} could not be loaded: File not found in {Path}", assemblyName, assemblyDir);
                            continue;
                        }

                        var assembly = Assembly.LoadFrom(assemblyPath);

                        if (assembly != null)
                        {
                            IList<Type> allTypes = new List<Type>();
                            try
                            {
                                allTypes = assembly.GetTypes().ToList();
                            }
                            catch (ReflectionTypeLoadException e)
                            {
                                // Keeps the types that did load, so one broken dependency does not
                                // hide the rest of the assembly.
                                allTypes = e.Types.Where(t => t != null).ToList();
                            }
                            catch (Exception e)
                            {
                                // Other failures leave the type list empty, so no entry for this
                                // assembly matches.
                                Log.Error("AutoConfigureTypes: Assembly {File} could not be loaded: {Error}", assemblyName, e.Message);
                            }


                            foreach (var typeToRegister in assemblyToRegister.TypesToRegister ?? Array.Empty<TypeToRegister>())
                            {
                                try
                                {
                                    // Only the names of the included implementations are compared;
                                    // their own interface and abstract flags play no part in
                                    // selection. An entry without them, as on-demand registration
                                    // builds it when no interface is given, matches the short form
                                    // of its own Name as a class name.
                                    var includedImplementations = typeToRegister.IncludedImplementations?.Select(implementedType => implementedType.Name).ToArray() ?? new[] { typeToRegister.Name?.Substring(typeToRegister.Name.LastIndexOf(".") + 1) };

                                    // PerImplementedInterfaces mode requires every listed interface, while the other
                                    // mode requires the type's own short name to be in the list.
                                    // In both modes the type's interface and abstract flags must
                                    // equal the entry's.
                                    var registerableTypes = allTypes.Where(type =>
                                         ((typeToRegister.ImplementationCheckMode == TypeImplementationCheckMode.PerImplementedInterfaces && typeToRegister.IncludedImplementations != null) ? HasAllInterfaces(type, includedImplementations) : includedImplementations.Contains(type.Name))
                                            && type.IsInterface.Equals(typeToRegister.IsInterface)
                                            && type.IsAbstract.Equals(typeToRegister.IsAbstract)).ToList();


                                    if (registerableTypes != null && registerableTypes.Any())
                                    {
                                        // Drops any candidate that implements one of the excluded
                                        // interfaces with matching interface and abstract flags.
                                        var excludedTypes = registerableTypes.Where(type => HasAnyInterface(type
                                                    , typeToRegister.ExcludedImplementations ?? Array.Empty<TypeImplementationProperties>())
                                                      
                                            ).ToList()
                                            ?? new List<Type>();
                                         
                                        foreach (var excludedType in excludedTypes) {
                                            registerableTypes.Remove(excludedType);
                                        }
                                    }


                                    // An entry that matches nothing only logs a warning, and the
                                    // remaining entries still run.
                                    if (registerableTypes == null || !registerableTypes.Any())
                                    {
                                        Log.Warning("AutoConfigureTypes: Registry key prefix {RegistryKeyPrefix} from assembly {File} could not be matched by its properties", typeToRegister.RegistryKeyPrefix, assemblyName);
                                        continue;
                                    }

                                    foreach (var type in registerableTypes)
                                    {
                                        // Counts each registration attempt, including ones whose
                                        // key was already taken.
                                        registeredTypeCount++;
                                        RegisterType(typeToRegister.RegistryKeyPrefix, type, type.Name);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex, "Error in {Class}::{Method}: Error binding Registry key prefix {RegistryKeyPrefix} from Assembly {AssemblyName}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, typeToRegister.RegistryKeyPrefix, Path.Combine(assemblyDir, assemblyName));

                                    throw;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { 
                        Log.Error(ex, "Error in {Class}::{Method}: Error processing Assembly {AssemblyName}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, Path.Combine(assemblyDir, assemblyName));

                        throw; 
                    }
                }

            }

            // Throws when assemblies were configured but nothing was registered. The cache size
            // may differ from this run's count: two types sharing a short name under one prefix
            // count 2 while the cache gains 1, and entries cached earlier add to the cache.
            if ((assembliesToRegister ?? new List<AssemblyToRegister>()).Any() && registeredTypeCount == 0)
                throw new Exception($"Instance activator config not initialized! TypeCache: {TypeCache.Count}.");

        }

        /// <summary>
        /// True when the type implements any listed interface and its interface and abstract flags
        /// equal those of that entry; a null list means there is nothing to exclude.
        /// </summary>
        private bool HasAnyInterface(Type type, TypeImplementationProperties[] implementedTypes)
        {
            if (implementedTypes == null)
                return false;

            foreach (var implementedType in implementedTypes)
            {
                if (type.GetInterface(implementedType.Name) != null)
                    if (type.IsInterface.Equals(implementedType.IsInterface))
                        if (type.IsAbstract.Equals(implementedType.IsAbstract))
                            return true;
            }

            return false;
        }
        /// <summary>
        /// An empty or null list returns false, so a PerImplementedInterfaces entry with no included names registers
        /// nothing. For ["IA", "IB"], a type implementing only IA matches 1 of 2 and is rejected.
        /// </summary>
        private bool HasAllInterfaces(Type type, string[] typeNames)
        {
            if (typeNames == null || !typeNames.Any())
                return false;

            var matchedCount = 0;
            foreach (var typeName in typeNames)
            {
                if (type.GetInterface(typeName) != null)
                    matchedCount++;
            }

            return matchedCount == typeNames.Length;
        }
    }
}
