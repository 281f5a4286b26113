/*
 * Tests CachedInstanceActivatorFactory, whose cache lives in static state for the whole process. A
 * class fixture configures the shared factory once from Plugins.Config in Static mode and captures
 * the returned types and cache keys. Tests that need a factory starting empty load a private copy
 * of the library into a new AssemblyLoadContext and call its static methods by reflection. Types
 * from that copy differ from the ones this file compiles against. So its configuration objects are
 * built with dynamic, its enum values are converted with Enum.ToObject, and even its extension
 * method is found by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.DependencyInjection;
using Plug;
using syntax.ObjectFx.ObjectActivator;
using Xunit;

/// <summary>
/// The static factory keeps its state for the whole process: it is configured once, from code.
/// </summary>
public class StaticFactoryFixture
{
    /// <summary>
    /// Property initializers run in declaration order, so configuration finishes before Keys reads
    /// the cache.
    /// </summary>
    public List<Type> Types { get; } = CachedInstanceActivatorFactory.AutoConfigureTypes(Plugins.Config(CachedInstanceActivatorType.Static));
    /// <summary>
    /// Keys is copied right after configuration because later tests add Q, R and S entries to the
    /// same shared cache.
    /// </summary>
    public List<string> Keys { get; } = CachedInstanceActivatorFactory.TypeCache.Keys.ToList();
}

/// <summary>
/// xUnit creates the fixture once for the whole class and hands that one instance to each test's
/// constructor.
/// </summary>
public class StaticActivatorTests : IClassFixture<StaticFactoryFixture>
{
    private readonly StaticFactoryFixture fixture;

    public StaticActivatorTests(StaticFactoryFixture fixture) => this.fixture = fixture;

    static object[] Args(object hello) => Assert.IsType<Hello>(hello).Args;

    /// <summary>
    /// A private copy of the library, whose static factory starts empty as in a new process.
    /// </summary>
    static Type FreshFactory() => new AssemblyLoadContext(null)
        .LoadFromAssemblyPath(typeof(CachedInstanceActivatorFactory).Assembly.Location)
        .GetType(typeof(CachedInstanceActivatorFactory).FullName);

    /// <summary>
    /// Reflection does not expand params arrays, so callers must pass every parameter, including an
    /// explicit empty array for trailing creation arguments.
    /// </summary>
    static object Call(Type factory, string method, params object[] args) =>
        factory.InvokeMember(method, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, args);

    [Fact]
    public void ConfiguresFromAppSettings()
    {
        var factory = FreshFactory();

        // Wrapping null in an array passes it as AutoConfigureTypes' one argument; a bare null
        // would be taken as the whole argument list instead.
        Assert.Equal(new[] { typeof(Hello) }, Call(factory, "AutoConfigureTypes", new object[] { null }));
        Assert.Equal(typeof(Hello), Call(factory, "GetRegisteredType", "Greet", "Hello"));
    }

    [Fact]
    public void ConfiguresFromCodeByInterfacesFlagsExclusionsAndClassNames()
    {
        Assert.Equal(Plugins.Registered.Values.OrderBy(t => t.Name), fixture.Types.OrderBy(t => t.Name));
        // Compared with the snapshot instead of the live cache, which other tests in this class
        // keep growing.
        Assert.Equal(Plugins.Registered.Keys.Order(), fixture.Keys.Order());
    }

    [Fact]
    public void CreatesByNameWithUpToThreeArguments()
    {
        Assert.Empty(Args(CachedInstanceActivatorFactory.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null)));
        // The namespace-qualified name is passed together with true; the other calls pass the
        // short name with false.
        Assert.Equal(new object[] { "ann" }, Args(CachedInstanceActivatorFactory.CreateInstanceByTypeName("Greet", "Plug.Hello", true, null, null, null, "ann")));
        Assert.Equal(new object[] { "ann", 2 }, Args(CachedInstanceActivatorFactory.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null, "ann", 2)));
        Assert.Equal(new object[] { "ann", 2, true }, Args(CachedInstanceActivatorFactory.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null, "ann", 2, true)));
    }

    [Fact]
    public void CreatesByNameThroughReflectionAndReturnsNullForUnknownName()
    {
        Assert.Equal(new object[] { "ann", 2, true, "!" }, Args(CachedInstanceActivatorFactory.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null, "ann", 2, true, "!")));
        // A lone null is wrapped in an array so it counts as one argument, giving Hello(string)
        // with a null name.
        Assert.Equal(new object[] { null }, Args(CachedInstanceActivatorFactory.CreateInstanceByTypeName("Greet", "Hello", false, null, null, null, new object[] { null })));
        Assert.Null(CachedInstanceActivatorFactory.CreateInstanceByTypeName("Greet", "Nobody", false, null, null, null));
    }

    [Fact]
    public void CreatesByType()
    {
        Assert.Equal(new object[] { "ann" }, Args(CachedInstanceActivatorFactory.CreateInstanceByType<Hello>("Greet", null, "ann")));
        // With no creation arguments, Hello's parameterless constructor is used.
        Assert.Empty(Args(CachedInstanceActivatorFactory.CreateInstanceByType(typeof(Hello), "Greet", null)));
    }

    [Fact]
    public void RegistersOnDemandFromAssemblyFile()
    {
        var fresh = FreshFactory();
        // The IFarewell filter registers every implementing class in the file under Q, so Later is
        // cached alongside Bye.
        Assert.Equal(typeof(Bye), Call(fresh, "RegisterType", "Q", "Bye", false, "IFarewell", Plugins.File, null));
        Assert.Equal(typeof(Later), Call(fresh, "GetRegisteredType", "Q", "Later"));
        // Bye is found from the cache filled by the call above, with no file given.
        Assert.IsType<Bye>(Call(fresh, "CreateInstanceByTypeName", "Q", "Bye", false, null, null, null, new object[0]));

        // Each call gets its own fresh copy, so nothing is cached and the file must be loaded
        // here.
        Assert.IsType<Bye>(Call(FreshFactory(), "CreateInstanceByTypeName", "Q", "Bye", false, null, Plugins.File, "IFarewell", new object[0]));
        Assert.IsType<Bye>(Call(FreshFactory(), "CreateInstanceByTypeName", "Q", "Bye", false, null, Plugins.File, null, new object[0]));

        // These run on the shared factory and add Q and R entries, which is why the fixture keeps
        // its own key snapshot.
        Assert.IsType<Bye>(CachedInstanceActivatorFactory.CreateInstanceByTypeName("Q", "Bye", false, null, Plugins.File, "IFarewell"));
        Assert.Equal(typeof(Later), CachedInstanceActivatorFactory.RegisterType("R", "Later", false, "IFarewell", Plugins.File, null));
    }

    [Fact]
    public void OnDemandPassRegistersBesideCachedTypesAndSharedShortNames()
    {
        var factory = FreshFactory();
        // The configuration must be the copy's own type, or the copy's AutoConfigureTypes would
        // not accept it; dynamic lets the test call its members.
        dynamic config = System.Activator.CreateInstance(factory.Assembly.GetType(typeof(CachedInstanceActivatorConfiguration).FullName));
        config.UpdateCacheConfigurationRegistry(System.IO.Path.GetFileName(Plugins.File), "Greet", "Hello", "IGreeter");
        // The mode must be the copy's enum type too, built from the test's enum value.
        config.AutoConfigurationMode = (dynamic)Enum.ToObject(factory.Assembly.GetType(typeof(AutoConfigurationMode).FullName), AutoConfigurationMode.ConfigureAsNeeded);
        Call(factory, "AutoConfigureTypes", new object[] { config });

        Assert.IsType<Bye>(Call(factory, "CreateInstanceByTypeName", "Q", "Bye", false, null, Plugins.File, "IFarewell", new object[0]));
        // Another fresh copy, so registering E starts from an empty cache; only the name Echo is
        // checked, since two classes share it.
        Assert.Equal("Echo", ((Type)Call(FreshFactory(), "RegisterType", "E", "Echo", false, "IEcho", Plugins.File, null)).Name);
    }

    [Fact]
    public void AssemblyFileThatCannotBeLoadedThrowsAndNameIsRememberedAsFailed()
    {
        // Prefix S with Quiet is used by no other test on the shared factory, so the failure
        // remembered here cannot change their results.
        Assert.ThrowsAny<Exception>(() => CachedInstanceActivatorFactory.RegisterType("S", "Quiet", false, "IMuted", "Missing.dll", null));
        // After the failed load, the real file and interface still give null for S and Quiet.
        Assert.Null(CachedInstanceActivatorFactory.CreateInstanceByTypeName("S", "Quiet", false, null, Plugins.File, "IMuted"));
    }

    [Fact]
    public void LooksUpRegisteredTypesInsideNamespace()
    {
        Assert.Equal(typeof(Hello), CachedInstanceActivatorFactory.GetRegisteredType("Greet", "Hello"));
        Assert.Equal(typeof(Hello), CachedInstanceActivatorFactory.GetRegisteredType("Greet", typeof(Hello)));
        Assert.Equal(typeof(Hello), CachedInstanceActivatorFactory.GetRegisteredType<Hello>("Greet"));
        // Quiet is excluded from Greet by its IMuted filter, so there is no registration to find.
        Assert.Null(CachedInstanceActivatorFactory.GetRegisteredType<Quiet>("Greet"));
    }

    [Fact]
    public void CreatesFromTypeWithTypedArguments()
    {
        // Creation straight from a Type needs no registered name.
        Assert.Empty(Args(CachedInstanceActivatorFactory.CreateInstance(typeof(Hello))));
        Assert.Equal(new object[] { "ann" }, Args(CachedInstanceActivatorFactory.CreateInstance(typeof(Hello), "ann")));
        Assert.Equal(new object[] { "ann", 2 }, Args(CachedInstanceActivatorFactory.CreateInstance(typeof(Hello), "ann", 2)));
        Assert.Equal(new object[] { "ann", 2, true }, Args(CachedInstanceActivatorFactory.CreateInstance(typeof(Hello), "ann", 2, true)));
    }

    [Fact]
    public void DependencyInjectionInStaticModeConfiguresStaticFactoryAtOnce()
    {
        var factory = FreshFactory();
        dynamic config = System.Activator.CreateInstance(factory.Assembly.GetType(typeof(CachedInstanceActivatorConfiguration).FullName));
        // Only Greet with Hello is registered, and no activator type is set on this configuration.
        config.UpdateCacheConfigurationRegistry(System.IO.Path.GetFileName(Plugins.File), "Greet", "Hello", "IGreeter");
        var services = new ServiceCollection();

        // Invoked on the copy's own extension type so that it configures the copy's static
        // factory, not the one the fixture already set up.
        factory.Assembly.GetType(typeof(CachedInstanceActivatorExtension).FullName).GetMethod("AddCachedInstanceActivator").Invoke(null, new object[] { services, config });

        // The test expects the collection to stay empty and the copy's factory to create Hello
        // immediately afterwards.
        Assert.Empty(services);
        Assert.IsType<Hello>(Call(factory, "CreateInstanceByTypeName", "Greet", "Hello", false, null, null, null, new object[0]));
    }
}
