/*
 * Exercises the CachedInstanceActivator instance class. Each test builds its own activator, so
 * registrations never carry from one test to the next. An activator is configured from app
 * settings by passing null, from code through Plugins.Config, or is left empty so the on-demand
 * paths start from nothing. The tests cover creation by name and by type, on-demand registration
 * from the test assembly's file, and a failed load. They also cover typed lookups, direct creation
 * without registration, and resolving a configured activator from a dependency-injection
 * container.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Plug;
using syntax.ObjectFx.ObjectActivator;
using Xunit;

public class InstanceActivatorTests
{
    /// <summary>
    /// Builds a new activator on each call, configured in Instance mode from the Greet, Base and
    /// Named definitions.
    /// </summary>
    static CachedInstanceActivator Configured()
    {
        var activator = new CachedInstanceActivator();
        activator.AutoConfigureTypes(Plugins.Config(CachedInstanceActivatorType.Instance));
        return activator;
    }

    /// <summary>
    /// Asserts the object is Hello and returns the constructor arguments it recorded, which show
    /// which overload ran.
    /// </summary>
    static object[] Args(object hello) => Assert.IsType<Hello>(hello).Args;

    [Fact]
    public void ConfiguresFromAppSettings()
    {
        var activator = new CachedInstanceActivator();

        // With null, configuration comes from the application settings, which for this project
        // must register Hello alone.
        Assert.Equal(new[] { typeof(Hello) }, activator.AutoConfigureTypes(null));
        Assert.Equal(typeof(Hello), activator.GetRegisteredType("Greet", "Hello"));
    }

    [Fact]
    public void ConfiguresFromCodeByInterfacesFlagsExclusionsAndClassNames()
    {
        var activator = new CachedInstanceActivator();

        var types = activator.AutoConfigureTypes(Plugins.Config(CachedInstanceActivatorType.Instance));

        Assert.Equal(Plugins.Registered.Values.OrderBy(t => t.Name), types.OrderBy(t => t.Name));
        // Both the returned types and the cache keys must equal Plugins.Registered exactly;
        // ordering both sides keeps the comparison independent of registration order.
        Assert.Equal(Plugins.Registered.OrderBy(p => p.Key), activator.TypeCache.OrderBy(p => p.Key));
    }

    [Fact]
    public void ConfigurationThatRegistersNothingThrows()
    {
        var config = Plugins.Config(CachedInstanceActivatorType.Instance);
        // Pointing the only definition at a file that does not exist leaves nothing to register,
        // which must raise exactly Exception, not a subclass.
        config.TypeActivationDefinitions[0].AssemblyNames = new[] { "Missing.dll" };

        Assert.Throws<Exception>(() => new CachedInstanceActivator().AutoConfigureTypes(config));
    }

    [Fact]
    public void CreatesByNameWithUpToThreeArguments()
    {
        var activator = Configured();

        Assert.Empty(Args(activator.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null)));
        // The namespace-qualified name is passed together with true; the other calls pass the
        // short name with false.
        Assert.Equal(new object[] { "ann" }, Args(activator.CreateInstanceByTypeName("Greet", "Plug.Hello", true, null, null, null, "ann")));
        Assert.Equal(new object[] { "ann", 2 }, Args(activator.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null, "ann", 2)));
        Assert.Equal(new object[] { "ann", 2, true }, Args(activator.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null, "ann", 2, true)));
    }

    [Fact]
    public void CreatesByNameThroughReflectionAndReturnsNullForUnknownName()
    {
        var activator = Configured();

        // Four arguments still reach Hello's four-parameter constructor, one more than the
        // previous test passes.
        Assert.Equal(new object[] { "ann", 2, true, "!" }, Args(activator.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null, "ann", 2, true, "!")));
        // A lone null argument is wrapped in an array so it counts as one argument, selecting
        // Hello(string) with a null name.
        Assert.Equal(new object[] { null }, Args(activator.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null, new object[] { null })));
        // An unregistered name yields null rather than an exception.
        Assert.Null(activator.CreateInstanceByTypeName("Greet", "Nobody", false, null, null, null));
    }

    [Fact]
    public void CreatesByType()
    {
        var activator = Configured();

        Assert.Equal(new object[] { "ann" }, Args(activator.CreateInstanceByType<Hello>("Greet", null, "ann")));
        // With no creation arguments, the non-generic overload uses Hello's parameterless
        // constructor.
        Assert.Empty(Args(activator.CreateInstanceByType(typeof(Hello), "Greet", null)));
    }

    [Fact]
    public void RegistersOnDemandFromAssemblyFile()
    {
        var fresh = new CachedInstanceActivator();
        // Filtering by IFarewell registers every implementing class in the file under Q, so Later
        // is cached as well even though only Bye was asked for.
        Assert.Equal(typeof(Bye), fresh.RegisterType("Q", "Bye", false, "IFarewell", Plugins.File, null));
        Assert.Equal(typeof(Later), fresh.GetRegisteredType("Q", "Later"));
        // No assembly file is given here; Bye is found only because the RegisterType call above
        // already cached it.
        Assert.IsType<Bye>(fresh.CreateInstanceByTypeName("Q", "Bye", false, null, null, null));

        Assert.IsType<Bye>(new CachedInstanceActivator().CreateInstanceByTypeName("Q", "Bye", false, null, Plugins.File, "IFarewell"));
        // Even with no interface name, the file and class name alone are expected to find Bye.
        Assert.IsType<Bye>(new CachedInstanceActivator().CreateInstanceByTypeName("Q", "Bye", false, null, Plugins.File, null));

        var configured = Configured();
        // An activator already configured with other prefixes can still add Q on demand.
        Assert.IsType<Bye>(configured.CreateInstanceByTypeName("Q", "Bye", false, null, Plugins.File, "IFarewell"));
        Assert.Equal(typeof(Later), configured.RegisterType("R", "Later", false, "IFarewell", Plugins.File, null));
    }

    [Fact]
    public void OnDemandPassRegistersBesideCachedTypesAndSharedShortNames()
    {
        var config = Plugins.Config(CachedInstanceActivatorType.Instance);
        config.AutoConfigurationMode = AutoConfigurationMode.ConfigureAsNeeded;
        var activator = new CachedInstanceActivator();
        activator.AutoConfigureTypes(config);

        Assert.IsType<Bye>(activator.CreateInstanceByTypeName("Q", "Bye", false, null, Plugins.File, "IFarewell"));
        // Plug.Echo and Plug.Twin.Echo share a short name; the test only requires that a type
        // named Echo comes back, not which one.
        Assert.Equal("Echo", new CachedInstanceActivator().RegisterType("E", "Echo", false, "IEcho", Plugins.File, null).Name);
    }

    [Fact]
    public void AssemblyFileThatCannotBeLoadedThrowsAndNameIsRememberedAsFailed()
    {
        var activator = Configured();

        // Loading a file that does not exist throws during registration.
        Assert.ThrowsAny<Exception>(() => activator.RegisterType("Q", "Bye", false, "IFarewell", "Missing.dll", null));
        // After that failure, the same prefix and class name give null even when the real file is
        // supplied.
        Assert.Null(activator.CreateInstanceByTypeName("Q", "Bye", false, null, Plugins.File, "IFarewell"));
    }

    [Fact]
    public void LooksUpRegisteredTypesInsideNamespace()
    {
        var activator = Configured();

        Assert.Equal(typeof(Hello), activator.GetRegisteredType("Greet", "Hello"));
        Assert.Equal(typeof(Hello), activator.GetRegisteredType("Greet", typeof(Hello)));
        Assert.Equal(typeof(Hello), activator.GetRegisteredType<Hello>("Greet"));
        // Quiet implements IMuted, which the Greet definition excludes, so it is not registered
        // there.
        Assert.Null(activator.GetRegisteredType<Quiet>("Greet"));
    }

    [Fact]
    public void CreatesFromTypeWithTypedArguments()
    {
        var activator = new CachedInstanceActivator();

        // This activator is never configured, so creation straight from a Type needs no prior
        // registration.
        Assert.Empty(Args(activator.CreateInstance(typeof(Hello))));
        Assert.Equal(new object[] { "ann" }, Args(activator.CreateInstance(typeof(Hello), "ann")));
        Assert.Equal(new object[] { "ann", 2 }, Args(activator.CreateInstance(typeof(Hello), "ann", 2)));
        Assert.Equal(new object[] { "ann", 2, true }, Args(activator.CreateInstance(typeof(Hello), "ann", 2, true)));
        // Mark is a struct; the result comes back boxed and is unboxed by the cast.
        Assert.Equal(3, ((Mark)activator.CreateInstance(typeof(Mark), 3)).Value);
    }

    [Fact]
    public void ResolvesConfiguredActivatorFromDependencyInjection()
    {
        // The extension registers ICachedInstanceActivator already configured from the given
        // settings, so the resolved activator can create Hello at once.
        var provider = new ServiceCollection()
            .AddCachedInstanceActivator(Plugins.Config(CachedInstanceActivatorType.Instance))
            .BuildServiceProvider();

        var activator = provider.GetRequiredService<ICachedInstanceActivator>();

        Assert.IsType<Hello>(activator.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null));
    }
}
