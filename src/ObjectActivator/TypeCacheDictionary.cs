using System.Collections.Concurrent;

namespace syntax.ObjectFx.ObjectActivator
{
    /// <summary>
    /// A thread-safe dictionary that supports concurrent read and write operations.
    /// </summary>
    /// <typeparam name="T1">The type of the keys in the dictionary.</typeparam>
    /// <typeparam name="T2">The type of the values in the dictionary.</typeparam>
    public sealed class TypeCacheDictionary<T1, T2> : ConcurrentDictionary<T1, T2>
    {
        /// <summary>
        /// Gets or sets a value indicating whether the dictionary is initialized.
        /// </summary>
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeCacheDictionary{T1, T2}"/> class.
        /// </summary>
        public TypeCacheDictionary() { }
    }
}
