/*
 * Checks the configuration object and the smaller factories. Registrations merge without
 * duplicates, and mode and web-context strings parse to values. A delegate compiled from a
 * constructor creates instances. The keyed factories refuse what they cannot create. No test here
 * touches a shared cache, so each builds its own objects and none depends on another.
 */
using System;
using System.Linq;
using Plug;
using syntax.ObjectFx.ObjectActivator;
using Xunit;

public class FactoryTests
{
    [Fact]
    public void MergesRegistrationsWithoutDuplicates()
    {
        var config = new CachedInstanceActivatorConfiguration(CachedInstanceActivatorType.Instance, null, false, null);

        // Of these six calls, only some add entries: the second identical call changes nothing,
        // the IB call appends a second implementation to T, and the repeated U call with a null
        // implementation still leaves U listed once with no implementation list.
        config.UpdateCacheConfigurationRegistry("a.dll", "P", "T", "IA");
        config.UpdateCacheConfigurationRegistry("a.dll", "P", "T", "IA");
        config.UpdateCacheConfigurationRegistry("a.dll", "P", "T", "IB");
        config.UpdateCacheConfigurationRegistry("a.dll", "P", "U", null);
        config.UpdateCacheConfigurationRegistry("a.dll", "P", "U", null);
        config.UpdateCacheConfigurationRegistry("b.dll", "P", "T", null);

        // Flattened over all definitions, each assembly name appears exactly once, in the order
        // first registered.
        Assert.Equal(new[] { "a.dll", "b.dll" }, config.TypeActivationDefinitions.SelectMany(d => d.AssemblyNames));
        var types = config.TypeActivationDefinitions[0].TypesToRegister;
        Assert.Equal(new[] { "T", "U" }, types.Select(t => t.Name));
        Assert.Equal(new[] { "IA", "IB" }, types[0].IncludedImplementations.Select(i => i.Name));
        Assert.Null(types[1].IncludedImplementations);

        // Starting from Plugins.Config, whose first definition already lists this same file name,
        // the new type is expected to be appended to that definition as its last type rather than
        // to start a new one.
        var unnamed = Plugins.Config(CachedInstanceActivatorType.Instance);
        unnamed.UpdateCacheConfigurationRegistry(System.IO.Path.GetFileName(Plugins.File), "Q", "Bye", "IFarewell");
        Assert.Equal("Bye", unnamed.TypeActivationDefinitions[0].TypesToRegister.Last().Name);
    }

    [Fact]
    public void ReadsModeAndWebContextFromStrings()
    {
        Assert.Equal(AutoConfigurationMode.PreconfigureOnStart, CachedInstanceActivatorConfiguration.GetAutoConfigurationModeFromString("PreconfigureOnStart"));
        // The lowercase word lazy is accepted as another spelling of ConfigureAsNeeded, and an
        // empty string gives None instead of throwing.
        Assert.Equal(AutoConfigurationMode.ConfigureAsNeeded, CachedInstanceActivatorConfiguration.GetAutoConfigurationModeFromString("lazy"));
        Assert.Equal(AutoConfigurationMode.None, CachedInstanceActivatorConfiguration.GetAutoConfigurationModeFromString(""));
        // Only the W3WP process name is expected to count as a web context; another process name
        // and null both give false.
        Assert.True(CachedInstanceActivatorConfiguration.GetIsWebContextFromString("W3WP"));
        Assert.False(CachedInstanceActivatorConfiguration.GetIsWebContextFromString("dotnet"));
        Assert.False(CachedInstanceActivatorConfiguration.GetIsWebContextFromString(null));
    }

#pragma warning disable CS0612
    [Fact]
    public void CompiledConstructorCreatesInstance()
    {
        var create = syntax.ObjectFx.ObjectActivator.Activator.GetActivator<IGreeter>(typeof(Hello).GetConstructor(new[] { typeof(string), typeof(int) }));

        // The compiled delegate takes the constructor's arguments in order, here ann and 2 for
        // Hello(string, int).
        Assert.Equal(new object[] { "ann", 2 }, Assert.IsType<Hello>(create("ann", 2)).Args);
    }
#pragma warning restore CS0612

    [Fact]
    public void KeyedTypeFactoryCreatesRegisteredType()
    {
        var factory = new InstanceFactory<string>();
        factory.Register("hello", typeof(Hello));

        // Extra arguments after the key reach the matching constructor, so one string picks
        // Hello(string).
        Assert.Equal(new object[] { "ann" }, Assert.IsType<Hello>(factory.CreateObj<IGreeter>("hello", "ann")).Args);
    }

    [Fact]
    public void KeyedTypeFactoryRefusesInterfaceAbstractTypeAndUnknownKey()
    {
        var factory = new InstanceFactory<string>();

        // Register checks the type at once: an interface and an abstract class are both refused
        // with ArgumentException.
        Assert.Throws<ArgumentException>(() => factory.Register("i", typeof(IGreeter)));
        Assert.Throws<ArgumentException>(() => factory.Register("a", typeof(GreeterBase)));
        // Key i was never stored because its registration failed, so creating by it throws rather
        // than returning null.
        Assert.Throws<ArgumentException>(() => factory.CreateObj<IGreeter>("i"));
    }

    [Fact]
    public void KeyedDelegateFactoryReturnsDelegateResult()
    {
        var factory = new DelegatedClassInstanceFactory<string, IGreeter>();
        // The registered delegate receives the creation arguments as one object array and casts
        // them itself.
        factory.Register("hello", args => new Hello((string)args[0]));

        Assert.Equal(new object[] { "ann" }, factory.CreateObj<Hello>("hello", "ann").Args);
        // An unknown key throws ArgumentException here, unlike the cached activators, which return
        // null for an unknown name.
        Assert.Throws<ArgumentException>(() => factory.CreateObj<Hello>("bye"));
    }
}
