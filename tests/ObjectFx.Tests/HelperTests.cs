/*
 * Covers the helper utilities. A generic tree of nodes is built, enumerated, searched and
 * deep-copied. Objects are filled from and turned into name-value dictionaries. Members of dynamic
 * and ordinary objects are probed. Reflected async methods are awaited, and runtime version
 * strings are checked. Person, Employee and Twice are small local subjects that give these helpers
 * known inputs.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using syntax.ObjectFx;
using Xunit;

public class HelperTests
{
    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class Employee : Person
    {
        public string Role { get; set; }
    }

    /// <summary>
    /// Task.Yield makes the method return an unfinished task, so InvokeAsync must really await it
    /// before reading the result.
    /// </summary>
    public static async Task<int> Twice(int value)
    {
        await Task.Yield();
        return value * 2;
    }

    [Fact]
    public void BuildsAndSearchesObjectTree()
    {
        var root = new ObjectTreeNode<string>("root");
        var a = root.CreateChildNode("a");
        var b = a.CreateChildNode("b");
        var c = a.AddChildNode(new ObjectTreeNode<string>("c"));
        var d = root.CreateChildNode("d");

        // Enumeration is depth-first with each parent before its children and children in
        // insertion order, so c, added to a after b, follows b and comes before root's second
        // child d.
        Assert.Equal(new[] { "root", "a", "b", "c", "d" }, root.Select(n => n.ToString()));
        // Level counts steps from the root: root 0, a 1, and b and c 2.
        Assert.Equal(new[] { 0, 1, 2, 2 }, new[] { root, a, b, c }.Select(n => n.Level));
        Assert.True(root.IsRoot && b.IsLeaf && c.IsLeaf);
        Assert.False(a.IsRoot || a.IsLeaf);
        Assert.Same(c, root.FindTreeNode(n => n.Attributes == "c"));
        // A search covers only the node it starts from and that node's descendants.
        Assert.Same(b, a.FindTreeNode(n => n.Attributes == "b"));
        // d is a's sibling, outside a's subtree, so the search returns null.
        Assert.Null(a.FindTreeNode(n => n.Attributes == "d"));
        Assert.Equal("[data null]", new ObjectTreeNode<string>().ToString());
    }

    [Fact]
    public void ClonedTreeIsDetachedFromSource()
    {
        var source = new ObjectTreeNode<string>("root");
        source.CreateChildNode("a").CreateChildNode("b");

        // The test expects Root to be a deep copy, so nodes added afterwards to either tree stay
        // out of the other.
        var clone = new ObjectTree<string>(source, true, true).Root;
        clone.CreateChildNode("x");
        source.CreateChildNode("y");

        Assert.Equal(new[] { "root", "a", "b", "x" }, clone.Select(n => n.ToString()));
        Assert.Equal(new[] { "root", "a", "b", "y" }, source.Select(n => n.ToString()));
        // Matching nodes in the two trees are expected to be distinct objects, not shared
        // references.
        Assert.NotSame(source.FindTreeNode(n => n.Attributes == "b"), clone.FindTreeNode(n => n.Attributes == "b"));
    }

    [Fact]
    public void ConvertsBetweenObjectAndDictionary()
    {
        var values = new Dictionary<string, object> { ["Name"] = "ann", ["Age"] = 30 };

        // The given instance is filled in place, so its Age of 1 is overwritten with 30 from the
        // dictionary.
        var filled = ObjectConversionExtensions.ObjectFromDictionary<Person>(values, new Person { Age = 1 });
        var created = values.ToObject<Person>();

        Assert.Equal(("ann", 30), (filled.Name, filled.Age));
        Assert.Equal(("ann", 30), (created.Name, created.Age));
        // An Employee passed as the target of the Person overload still gets Name filled.
        Assert.Equal("ann", ObjectConversionExtensions.ObjectFromDictionary<Person>(values, new Employee()).Name);
        // Only Role is expected, the one property Employee declares itself; the inherited Name is
        // left out.
        Assert.Equal(new Dictionary<string, object> { ["Role"] = "dev" }, new Employee { Name = "ann", Role = "dev" }.AsDictionary());
    }

    [Fact]
    public void ToObjectWithKeyThatNamesNoPropertyThrows()
    {
        // Any exception type satisfies the test, which only needs the unmatched key to fail loudly
        // instead of being skipped.
        Assert.ThrowsAny<Exception>(() => new Dictionary<string, object> { ["Nope"] = 1 }.ToObject<Person>());
    }

    [Fact]
    public void ChecksDynamicMembers()
    {
        dynamic expando = new ExpandoObject();
        expando.Name = "ann";

        // The same call answers for members added to an ExpandoObject and for ordinary declared
        // properties.
        Assert.True(Utils.HasProperty(expando, "Name"));
        Assert.False(Utils.HasProperty(expando, "Age"));
        Assert.True(Utils.HasProperty(new Person(), "Age"));
        Assert.False(Utils.HasProperty(new Person(), "Role"));
        // A null object gives false rather than throwing.
        Assert.False(Utils.HasProperty(null, "Name"));
    }

    [Fact]
    public async Task AwaitsReflectedMethod()
    {
        // InvokeAsync awaits the returned task and unwraps its result: Twice(21) gives 42.
        Assert.Equal(42, await typeof(HelperTests).GetMethod(nameof(Twice)).InvokeAsync(null, 21));
        // Task.Delay returns a Task with no result, so the awaited value is null.
        Assert.Null(await typeof(Task).GetMethod(nameof(Task.Delay), new[] { typeof(int) }).InvokeAsync(null, 1));
    }

    [Fact]
    public void DescribesRuntime()
    {
        Assert.Equal(Environment.Version.ToString(), HostingEnvironmentFx.GetNetCoreVersion());
        // The description is expected to be the text .NET, a space, then the same version string.
        Assert.Equal(".NET " + Environment.Version, HostingEnvironmentFx.GetFrameworkDescription());
    }
}
