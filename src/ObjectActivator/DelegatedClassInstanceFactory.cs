/*
 * Maps keys to constructor delegates that build TType instances and calls the delegate for a key,
 * casting the result down to the type the caller asks for.
 */
namespace syntax.ObjectFx.ObjectActivator
{
    using System;
    using System.Collections.Concurrent;

    public class DelegatedClassInstanceFactory<T, TType>
    {
        public delegate TType CreateObjectDelegate(params object[] args);

        private readonly ConcurrentDictionary<T, CreateObjectDelegate> FactoryMap;

        public DelegatedClassInstanceFactory()
        {
            FactoryMap = new ConcurrentDictionary<T, CreateObjectDelegate>();
        }

        public void Register(T key, CreateObjectDelegate ctor)
        {
            // A duplicate key keeps the first delegate and silently drops the new one.
            FactoryMap.TryAdd(key, ctor);
        }

        public DType CreateObj<DType>(T id, params object[] args) where DType : TType
        {
            if (FactoryMap.TryGetValue(id, out CreateObjectDelegate ctor))
            {
                // The cast throws if the delegate's result is not actually a DType.
                return (DType)ctor(args);
            }
            throw new ArgumentException("No type registered for this id.");
        }
    }
}
