using Evrizo.Core.Automation;
using Xunit;

namespace Evrizo.Tests.Automation;

public class ScriptValueTests
{
    private static readonly Dictionary<string, string> Vars = new() { ["who"] = "World", ["id"] = "save", ["i"] = "-1" };

    [Fact]
    public void TemplateResolvesVariablesAndReportsUnknownOnes()
    {
        // A "$" not followed by "{" is kept literally.
        Assert.True(ScriptTemplate.Resolve("Hi ${who}, $5", Vars, out var text, out _));
        Assert.Equal("Hi World, $5", text);

        Assert.False(ScriptTemplate.Resolve("${nope}", Vars, out _, out var error));
        Assert.Equal("unknown variable 'nope'", error);
        // An unclosed "${" is a syntax error even without any variables.
        Assert.False(ScriptTemplate.ValidateSyntax("${who", out _));
    }

    [Fact]
    public void SelectorTemplateResolvesBeforeShapeChecks()
    {
        // Substitution happens first. "#${id}" becomes "#save", which then becomes an
        // automation-id selector.
        Assert.True(new SelectorTemplate(NameSubstring: new("#${id}")).TryResolve(Vars, out var selector, out _));
        Assert.Equal(new ElementSelector(AutomationId: "save"), selector);

        // The index is range-checked only after resolving, so a variable holding "-1" is rejected
        // with its resolved text.
        Assert.False(new SelectorTemplate(Name: new("Row"), Index: new("${i}")).TryResolve(Vars, out _, out var error));
        Assert.Equal("selector index must be a non-negative integer, got '-1'", error);
    }

    [Fact]
    public void ChordTakesModifiersThenOneKey()
    {
        // Chord names are lowercased. Modifiers must come first and exactly one key must come
        // last, so "s+ctrl" and the unknown "hyper" both fail.
        Assert.True(AutomationKeys.TryParseChord("Ctrl+Shift+S", out var chord, out _));
        Assert.Equal(["ctrl", "shift"], chord!.Modifiers);
        Assert.Equal("s", chord.Key);

        Assert.False(AutomationKeys.TryParseChord("s+ctrl", out _, out _));
        Assert.False(AutomationKeys.TryParseChord("ctrl+hyper", out _, out _));
    }
}
