/*
 * Holds the settings that say which types to register: an automatic-configuration mode, an
 * implementation check mode, and per-type properties that a registration extends with a registry
 * key prefix and lists of included and excluded implementations.
 */
namespace syntax.ObjectFx.ObjectActivator
{
    public enum AutoConfigurationMode
    {
        None = 0,
        PreconfigureOnStart,
        ConfigureAsNeeded
    }

    public enum TypeImplementationCheckMode
    {
        PerImplementedInterfaces,
        PerClassName
    }

    public class TypeImplementationProperties
    {
        public string Name { get; set; }
        /// <summary>
        /// Checks by implemented interfaces unless it is set to PerClassName.
        /// </summary>
        public TypeImplementationCheckMode ImplementationCheckMode { get; set; } = TypeImplementationCheckMode.PerImplementedInterfaces;
        public bool IsInterface { get; set; }
        public bool IsAbstract { get; set; }
    }

    public sealed class TypeToRegister : TypeImplementationProperties
    {
        public string RegistryKeyPrefix { get; set; }
        public TypeImplementationProperties[] IncludedImplementations { get; set; }
        public TypeImplementationProperties[] ExcludedImplementations { get; set; }
    }
}
