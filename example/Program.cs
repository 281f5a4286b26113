// Registers the greetings that appsettings.json lists, then creates each one named on the command line.
using System;
using syntax.ObjectFx.ObjectActivator;

CachedInstanceActivatorFactory.AutoConfigureTypes(null);

foreach (var name in args)
{
    var greeting = CachedInstanceActivatorFactory.CreateInstanceByTypeName("Greeting", name, false, null, null, null) as IGreeting;
    Console.WriteLine(greeting == null ? $"{name}: not registered" : $"{name}: {greeting.Say()}");
}

public interface IGreeting { string Say(); }

public class English : IGreeting { public string Say() => "Hello"; }

public class French : IGreeting { public string Say() => "Bonjour"; }
