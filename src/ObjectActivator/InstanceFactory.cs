/*
 * Maps keys to concrete types in a concurrent dictionary and creates instances of them on request,
 * passing constructor arguments through.
 */
namespace syntax.ObjectFx.ObjectActivator
{
    using System;
    using System.Collections.Concurrent;

    public class InstanceFactory<T>
    {
        private readonly ConcurrentDictionary<T, Type> FactoryMap;

        public InstanceFactory()
        {
            FactoryMap = new ConcurrentDictionary<T, Type>();
        }

        public void Register(T key, Type thisType)
        {
            // Rejecting interfaces and abstract types at registration keeps CreateObj from failing
            // later on types that cannot be constructed.
            if (thisType.IsInterface || thisType.IsAbstract)
            {
                throw new ArgumentException(
                    "GenericFactory::Register: type must not be an interface or abstract.");
            }

            // TryAdd keeps the first registration, so registering a key again is silently ignored.
            FactoryMap.TryAdd(key, thisType);
        }

        public TType CreateObj<TType>(T key, params object[] args)
        {
            if (FactoryMap.TryGetValue(key, out Type thisType))
            {
                // Fully qualified because this namespace defines its own Activator; args must
                // match a constructor of the registered type, and the cast throws if the instance
                // is not a TType.
                return (TType)System.Activator.CreateInstance(thisType, args);
            }
            throw new ArgumentException("GenericFactory::CreateObj: type has not been registered for this key.");
        }
    }
}
