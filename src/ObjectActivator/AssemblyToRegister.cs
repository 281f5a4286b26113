/*
 * Holds a set of assembly names together with the types to register.
 */
namespace syntax.ObjectFx.ObjectActivator
{
    public sealed class AssemblyToRegister
    {
        public string[] AssemblyNames { get; set; }

        public TypeToRegister[] TypesToRegister { get; set; }
    }
}
