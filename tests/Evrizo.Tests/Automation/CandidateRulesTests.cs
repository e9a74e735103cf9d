using Evrizo.Core.Automation;
using Evrizo.UiAutomation.Windows;
using Xunit;

namespace Evrizo.Tests.Automation;

public class CandidateRulesTests
{
    /// <summary>
    /// Only id, name, flags and width vary between candidates. The role is always "button", the
    /// position is 0,0 and the height is 10.
    /// </summary>
    private static ElementCandidate C(string id, string name, bool enabled = true, bool offscreen = false, bool? isChecked = null, int width = 10) =>
        new(id, name, "button", enabled, offscreen, isChecked, 0, 0, width, 10);

    [Fact]
    public void SelectionFiltersBeforeIndexing()
    {
        ElementCandidate[] candidates = [C("a", "Save"), C("b", "Save", enabled: false), C("c", "Save"), C("d", "Save", isChecked: false)];

        // Index counts only candidates that pass the other criteria. "b" is disabled, so a, c and
        // d remain and index 1 is "c".
        Assert.Equal("c", CandidateSelection.Select(candidates, new ElementSelector(Name: "Save", Index: 1, Enabled: true))!.AutomationId);
        // An index past the number of matches yields null rather than throwing.
        Assert.Null(CandidateSelection.Select(candidates, new ElementSelector(Name: "Save", Index: 9)));
        // A candidate without a toggle state never matches a checked criterion.
        Assert.Equal(1, CandidateSelection.CountMatches(candidates, new ElementSelector(Name: "Save", Checked: false)));
    }

    [Fact]
    public void ReadinessNeedsVisibilityAndBounds()
    {
        // Zero width fails Clickable but not VisibleEnabled, so usable bounds matter only for
        // clicking.
        Assert.False(CandidateReadiness.IsReady(C("a", "x", width: 0), ElementReadiness.Clickable));
        Assert.True(CandidateReadiness.IsReady(C("a", "x", width: 0), ElementReadiness.VisibleEnabled));
        Assert.False(CandidateReadiness.IsReady(C("a", "x", offscreen: true), ElementReadiness.VisibleEnabled));
    }

    [Fact]
    public void NotFoundMessageListsNearestCandidatesFirst()
    {
        // The newline in the window title is flattened to a space, so splitting on '\n' gives
        // exactly the header plus one line per candidate. With maxCandidates 2, "other" is
        // dropped.
        var message = SelectorDiagnostics.BuildNotFound("Main\nWindow", new ElementSelector(AutomationId: "save"), 1500,
            ElementReadiness.Clickable, [C("other", "Other"), C("xsavex", "X"), C("saveButton", "Save")], maxCandidates: 2);

        var lines = message.Split('\n');
        Assert.Equal("element #save not found (needed visible, enabled, with usable bounds) within 1500ms in window 'Main Window'. 2 nearby candidate(s):", lines[0]);
        Assert.StartsWith("  id=saveButton ", lines[1]);
        Assert.StartsWith("  id=xsavex ", lines[2]);
        Assert.Equal(3, lines.Length);
    }
}
