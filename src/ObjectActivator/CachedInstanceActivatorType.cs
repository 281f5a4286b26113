/*
 * Declares whether the activator works as an instance or statically.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace syntax.ObjectFx.ObjectActivator
{
    public enum CachedInstanceActivatorType
    {
        Instance,
        Static
    }
}
