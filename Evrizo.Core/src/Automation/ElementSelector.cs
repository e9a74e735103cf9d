namespace Evrizo.Core.Automation;

/// <summary>
/// A resolved control selector. Every set field must match exactly; <paramref name="Index"/> then
/// picks the n-th (0-based) of the matches. <paramref name="Visible"/> means not off-screen.
/// </summary>
public sealed record ElementSelector(
    string? AutomationId = null,
    string? Name = null,
    int? Index = null,
    bool? Enabled = null,
    bool? Checked = null,
    bool? Visible = null)
{
    /// <summary>The selector as a script would write it: <c>#id</c>, <c>@name</c>, or a compound mapping.</summary>
    public string Describe()
    {
        if (Index is null && Enabled is null && Checked is null && Visible is null)
        {
            if (Name is null && AutomationId is not null) return "#" + AutomationId;
            if (AutomationId is null && Name is not null) return "@" + Name;
        }
        var parts = new List<string>();
        if (AutomationId is not null) parts.Add($"id: {AutomationId}");
        if (Name is not null) parts.Add($"name: \"{Name}\"");
        if (Index is not null) parts.Add($"index: {Index}");
        if (Enabled is not null) parts.Add($"enabled: {Bool(Enabled.Value)}");
        if (Checked is not null) parts.Add($"checked: {Bool(Checked.Value)}");
        if (Visible is not null) parts.Add($"visible: {Bool(Visible.Value)}");
        return "{ " + string.Join(", ", parts) + " }";
    }

    private static string Bool(bool value) => value ? "true" : "false";
}
