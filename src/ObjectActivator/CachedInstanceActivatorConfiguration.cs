/*
 * Holds the settings for a cached instance activator and lets type registrations be merged into
 * them at runtime. The constructors fill in defaults in different ways: the two-argument one
 * resolves the directory and web context from the running process, the copy constructor carries
 * over selected fields, and the four-argument one takes its values as given.
 * UpdateCacheConfigurationRegistry keeps TypeActivationDefinitions free of duplicate type and
 * interface entries for each matching assembly. The two static helpers turn loose strings into an
 * auto-configuration mode or a web-context flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace syntax.ObjectFx.ObjectActivator
{
    public sealed class CachedInstanceActivatorConfiguration
    {
        public const string ConfigurationSection = "InstanceActivatorCache";

        public CachedInstanceActivatorType ActivatorType { get; set; }

        public List<AssemblyToRegister> TypeActivationDefinitions { get; set; }

        public AutoConfigurationMode AutoConfigurationMode { get; set; }

        public bool? AutoConfigure { get; set; }

        public string ConfigurationDirectory { get; set; }

        public bool? IsWebContext { get; set; }

        /// <summary>
        /// Passing nulls makes the other constructor use the application base directory and detect
        /// the web context from the process name.
        /// </summary>
        public CachedInstanceActivatorConfiguration() : this(null, null)
        {
        }

        public CachedInstanceActivatorConfiguration(string configurationDirectory, bool? isWebContext)
        {
            ConfigurationDirectory = (String.IsNullOrEmpty(configurationDirectory)) ? AppDomain.CurrentDomain.BaseDirectory : configurationDirectory;
            // The process name is lowercased before matching, so a process named "W3WP" also
            // counts as a web context.
            IsWebContext = (isWebContext == null) ? GetIsWebContextFromString(Process.GetCurrentProcess().ProcessName.ToLower()) : isWebContext;

            ActivatorType = CachedInstanceActivatorType.Static;
            AutoConfigurationMode = AutoConfigurationMode.None;
        }

        /// <summary>
        /// AutoConfigurationMode and AutoConfigure are not copied and keep their type defaults. A
        /// non-empty list is shared by reference with the source, so later registrations on either
        /// object show up in both. A null or empty list is replaced with a new one.
        /// </summary>
        public CachedInstanceActivatorConfiguration(CachedInstanceActivatorConfiguration cache)
        {
            ActivatorType = cache.ActivatorType;
            ConfigurationDirectory = cache.ConfigurationDirectory;
            IsWebContext = cache.IsWebContext;

            TypeActivationDefinitions = (cache.TypeActivationDefinitions == null || (!cache.TypeActivationDefinitions.Any())) ? new List<AssemblyToRegister>() : cache.TypeActivationDefinitions;
        }

        /// <summary>
        /// Unlike the two-argument constructor, this one applies no defaults: a null directory or
        /// web context stays null. Only a null registry is replaced.
        /// </summary>
        public CachedInstanceActivatorConfiguration(CachedInstanceActivatorType activatorType, string configurationDirectory, bool? isWebContext, List<AssemblyToRegister> registry)
        {
            ActivatorType = activatorType;
            ConfigurationDirectory = configurationDirectory;
            IsWebContext = isWebContext;

            TypeActivationDefinitions = (registry == null) ? new List<AssemblyToRegister>() : registry;
        }

        /// <summary>
        /// A new assembly gets a single entry holding the type and optional interface. Every
        /// existing entry for that assembly gains the type if it is missing, or else the interface
        /// on the first type with that name.
        /// </summary>
        public void UpdateCacheConfigurationRegistry(string assemblyName, string keyPrefix, string typeName, string implementedInterfaceName)
        {
            if(TypeActivationDefinitions == null)
            {
                TypeActivationDefinitions = new List<AssemblyToRegister>();
            }

            // Every definition listing the assembly name is matched, so one call can update
            // several entries.
            var foundAssemblyToRegister = TypeActivationDefinitions.Where(x => x.AssemblyNames.Contains(assemblyName)).ToList();
            if (!foundAssemblyToRegister.Any())
            {
                TypeActivationDefinitions.Add(new AssemblyToRegister { AssemblyNames = new string[] { assemblyName },
                    TypesToRegister = new TypeToRegister[]
                    {
                        new TypeToRegister
                        {
                            Name = typeName,
                            RegistryKeyPrefix = keyPrefix,
                            IncludedImplementations = string.IsNullOrEmpty(implementedInterfaceName) ? null : new TypeImplementationProperties[] {new TypeImplementationProperties { Name = implementedInterfaceName } }
                        }
                    }
                });
                return;
            }

            foreach (var assemblyToRegister in foundAssemblyToRegister)
            {
                var foundTypeToRegister = assemblyToRegister.TypesToRegister.FirstOrDefault(x => typeName.Equals(x.Name));
                if (foundTypeToRegister == null)
                {
                    // The type arrays have a fixed length, so adding a type builds a new array and
                    // assigns it back.
                    assemblyToRegister.TypesToRegister = assemblyToRegister.TypesToRegister.Concat(new TypeToRegister[]
                    {
                        new TypeToRegister
                        {
                            Name = typeName,
                            RegistryKeyPrefix = keyPrefix,
                            IncludedImplementations = string.IsNullOrEmpty(implementedInterfaceName) ? null : new TypeImplementationProperties[] {new TypeImplementationProperties { Name = implementedInterfaceName } } }
                    }).ToArray();
                    continue;
                }

                // When IncludedImplementations is null, the null-conditional yields null and the
                // interface is added to a fresh array; a null or empty interface adds nothing.
                var foundImplementation = foundTypeToRegister.IncludedImplementations?.FirstOrDefault(x => x.Name.Equals(implementedInterfaceName));
                if (foundImplementation == null && !string.IsNullOrEmpty(implementedInterfaceName))
                {
                    foundTypeToRegister.IncludedImplementations = (foundTypeToRegister.IncludedImplementations ?? Array.Empty<TypeImplementationProperties>()).Concat(new[] { new TypeImplementationProperties {Name = implementedInterfaceName} }).ToArray();
                }
            }
        }

        /// <summary>
        /// For example, "PreconfigureOnStart" contains "preconfigure" and maps to
        /// PreconfigureOnStart, while "lazy" maps to ConfigureAsNeeded. Null or empty maps to None.
        /// </summary>
        public static AutoConfigurationMode GetAutoConfigurationModeFromString(string objectActivatorAutoConfigurationModeString)
        {
            if (!string.IsNullOrEmpty(objectActivatorAutoConfigurationModeString))
            {
                return (objectActivatorAutoConfigurationModeString.ToLower().Contains("preconfigure")) ? AutoConfigurationMode.PreconfigureOnStart : AutoConfigurationMode.ConfigureAsNeeded;
            }
            return AutoConfigurationMode.None;
        }

        /// <summary>
        /// The match is a case-insensitive substring test, so "w3wp" and "aspnet_wp" both return
        /// true, while null or empty returns false.
        /// </summary>
        public static bool GetIsWebContextFromString(string isWebContextString)
        {
            return (!string.IsNullOrEmpty(isWebContextString) && (isWebContextString.ToLower().Contains("w3wp") || isWebContextString.ToLower().Contains("aspnet")));
        }
    }
}
