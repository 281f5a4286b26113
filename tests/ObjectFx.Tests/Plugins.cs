// Types that the activator tests register from this test assembly's own file.
using System.Collections.Generic;
using syntax.ObjectFx.ObjectActivator;

namespace Plug
{
    /// <summary>
    /// IGreeter marks the types Greet and Base select, IMuted marks those Greet excludes, and
    /// IFarewell marks the types the on-demand tests register.
    /// </summary>
    public interface IGreeter { }
    public interface IMuted { }
    public interface IFarewell { }

    /// <summary>
    /// Each of the five constructors, taking zero to four parameters, stores its arguments in Args
    /// so tests can tell which overload ran.
    /// </summary>
    public class Hello : IGreeter
    {
        public object[] Args { get; }
        public Hello() => Args = new object[0];
        public Hello(string name) => Args = new object[] { name };
        public Hello(string name, int times) => Args = new object[] { name, times };
        public Hello(string name, int times, bool loud) => Args = new object[] { name, times, loud };
        public Hello(string name, int times, bool loud, string end) => Args = new object[] { name, times, loud, end };
    }

    /// <summary>
    /// Quiet is left out of Greet by its IMuted exclusion, and GreeterBase, being abstract, is
    /// taken only by Base, whose definition sets IsAbstract.
    /// </summary>
    public class Quiet : IGreeter, IMuted { }
    public abstract class GreeterBase : IGreeter { }
    /// <summary>
    /// Both implement IFarewell, so an IFarewell filter registers them together, while Named picks
    /// only Bye by class name.
    /// </summary>
    public class Bye : IFarewell { }
    public class Later : IFarewell { }
    /// <summary>
    /// Echo shares its short name with Plug.Twin.Echo.
    /// </summary>
    public interface IEcho { }
    public class Echo : IEcho { }

    /// <summary>
    /// A value type, used to check that creation also works for structs.
    /// </summary>
    public struct Mark
    {
        public int Value { get; }
        public Mark(int value) => Value = value;
    }

    public static class Plugins
    {
        /// <summary>
        /// The full path of this test assembly, which the on-demand tests pass as the assembly
        /// file.
        /// </summary>
        public static readonly string File = typeof(Plugins).Assembly.Location;

        /// <summary>
        /// Wraps a single name in the array form that the include and exclude lists take.
        /// </summary>
        static TypeImplementationProperties[] Names(string name) => new[] { new TypeImplementationProperties { Name = name } };

        /// <summary>
        /// Greet: every IGreeter but IMuted ones and abstract ones; Base: abstract IGreeters;
        /// Named: the class named Bye.
        /// </summary>
        public static CachedInstanceActivatorConfiguration Config(CachedInstanceActivatorType activatorType) => new CachedInstanceActivatorConfiguration
        {
            ActivatorType = activatorType,
            TypeActivationDefinitions = new List<AssemblyToRegister>
            {
                new AssemblyToRegister
                {
                    // Only the file name is listed here, whereas on-demand calls pass the full
                    // path held in File.
                    AssemblyNames = new[] { System.IO.Path.GetFileName(File) },
                    TypesToRegister = new[]
                    {
                        new TypeToRegister { RegistryKeyPrefix = "Greet", IncludedImplementations = Names("IGreeter"), ExcludedImplementations = Names("IMuted") },
                        new TypeToRegister { RegistryKeyPrefix = "Base", IsAbstract = true, IncludedImplementations = Names("IGreeter") },
                        new TypeToRegister { RegistryKeyPrefix = "Named", ImplementationCheckMode = TypeImplementationCheckMode.PerClassName, IncludedImplementations = Names("Bye") },
                    }
                }
            }
        };

        /// <summary>The types that Config registers, by key.</summary>
        public static readonly Dictionary<string, System.Type> Registered = new()
        {
            ["Greet.Hello"] = typeof(Hello), ["Base.GreeterBase"] = typeof(GreeterBase), ["Named.Bye"] = typeof(Bye),
        };
    }
}

namespace Plug.Twin
{
    /// <summary>Shares its short name with Plug.Echo, so both map to one key.</summary>
    public class Echo : IEcho { }
}
