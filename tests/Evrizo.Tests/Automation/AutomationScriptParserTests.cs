using Evrizo.Core.Automation;
using Xunit;

namespace Evrizo.Tests.Automation;

public class AutomationScriptParserTests
{
    private static ScriptValue V(string raw) => new(raw);

    [Fact]
    public void ParsesEachVerbFamilyIntoCommands()
    {
        var script = AutomationScriptParser.Parse("""
            vars: { who: World }
            steps:
              - attach: "notepad"
              - focus
              - move: { x: 10, y: -5 }
              - clickElement: { selector: { id: save, index: 1 }, button: right }
              - waitElement: { selector: "#status", state: absent, timeout: 500 }
              - keys: "ctrl+s"
              - maximize
              - getClipboard: { into: c }
              - output: { field: result, value: "${c}" }
              - assert: { value: "${who}", contains: "or" }
              - wait: 50
            """);

        Assert.True(script.Ok);
        Assert.Equal("World", script.SeedVars(null)["who"]);
        AutomationCommand[] expected =
        [
            new AttachCommand(V("notepad")) { Line = 3 },
            new FocusMainCommand { Line = 4 },
            new MoveCommand(V("10"), V("-5")) { Line = 5 },
            new ClickElementCommand(new SelectorTemplate(AutomationId: V("save"), Index: V("1")), ClickKind.Right) { Line = 6 },
            new WaitElementCommand(new SelectorTemplate(NameSubstring: V("#status")), V("500"), WaitState.Absent) { Line = 7 },
            new KeysCommand(V("ctrl+s")) { Line = 8 },
            new WindowStateCommand(WindowStateKind.Maximize) { Line = 9 },
            new GetClipboardCommand("c") { Line = 10 },
            new OutputCommand("result", V("${c}")) { Line = 11 },
            new AssertCommand(Op: "contains", CompareTo: V("or"), Value: V("${who}")) { Line = 12 },
            new WaitCommand(V("50")) { Line = 13 },
        ];
        Assert.Equal(expected, script.Commands);
    }

    [Fact]
    public void ReportsEveryBadLineWithItsNumber()
    {
        var script = AutomationScriptParser.Parse("""
            - focus
            - click: middle
            - move: { x: 1 }
            - frobnicate
            """);

        Assert.False(script.Ok);
        Assert.Equal(
            ["line 2: click button must be left, right, or double, got 'middle'",
             "line 3: move requires field 'y'",
             "line 4: unknown verb 'frobnicate'"],
            script.Errors.Select(e => e.ToString()));
        // A YAML syntax error is also reported against the line it occurs on.
        Assert.Equal(2, AutomationScriptParser.Parse("- focus\n- type: a: b").Errors.Single().Line);
    }
}
