/*
 * Registers an activator according to the configured mode. Instance mode adds a singleton whose
 * factory builds and configures an activator the first time it is resolved. Static mode, and any
 * other value, configures the static factory immediately and adds no service.
 */
namespace syntax.ObjectFx.ObjectActivator
{
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.DependencyInjection.Extensions;

    public static class CachedInstanceActivatorExtension
    {
        public static IServiceCollection AddCachedInstanceActivator(this IServiceCollection services, CachedInstanceActivatorConfiguration config)
        {
            switch (config.ActivatorType)
            {
                case CachedInstanceActivatorType.Instance:
                    // TryAddSingleton keeps any existing ICachedInstanceActivator registration,
                    // and AutoConfigureTypes runs at resolution time rather than here.
                    services.TryAddSingleton<ICachedInstanceActivator>(sp =>
                    {
                        var activator = new CachedInstanceActivator();
                        activator.AutoConfigureTypes(config);
                        return activator;
                    });
                    break;

                case CachedInstanceActivatorType.Static:
                default:
                    // Runs at registration time, so the static configuration is in place before
                    // the container is built.
                    CachedInstanceActivatorFactory.AutoConfigureTypes(config);
                    break;
            }

            return services;
        }
    }
}
