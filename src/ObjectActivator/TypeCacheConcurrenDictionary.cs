/*
 * A concurrent dictionary with a settable flag recording whether it has been initialized.
 */
using System.Collections.Concurrent;

namespace syntax.ObjectFx.ObjectActivator
{
    public sealed class TypeCacheConcurrenDictionary<T1, T2> : ConcurrentDictionary<T1, T2>
    {
        public bool IsInitialized { get; set; } = false;
    }
}
