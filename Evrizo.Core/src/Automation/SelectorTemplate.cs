using System.Globalization;

namespace Evrizo.Core.Automation;

/// <summary>
/// A selector as parsed, before its <c>${name}</c> references are filled in. The bare scalar form
/// (<c>"#id"</c>, <c>"@name"</c>, <c>"name"</c>) is kept whole in <paramref name="NameSubstring"/>
/// and parsed again once resolved; the compound form keeps one template per field.
/// </summary>
public sealed record SelectorTemplate(
    ScriptValue? AutomationId = null,
    ScriptValue? Name = null,
    ScriptValue? Index = null,
    ScriptValue? Enabled = null,
    ScriptValue? IsChecked = null,
    ScriptValue? Visible = null,
    ScriptValue? NameSubstring = null)
{
    /// <summary>Fills in the variables and checks each field's shape, as the parser does for literals.</summary>
    public bool TryResolve(IReadOnlyDictionary<string, string> vars, out ElementSelector? selector, out string? error)
    {
        selector = null;
        try
        {
            if (NameSubstring is not null)
            {
                selector = AutomationVerbs.ParseSelector(Text(NameSubstring, vars)!);
            }
            else
            {
                var id = Text(AutomationId, vars);
                var name = Text(Name, vars);
                if (id is "") throw new AutomationParseException("selector id resolved to empty");
                if (name is "") throw new AutomationParseException("selector name resolved to empty");
                var indexText = Text(Index, vars);
                int? index = null;
                if (indexText is not null)
                {
                    if (!int.TryParse(indexText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
                        throw new AutomationParseException($"selector index must be a non-negative integer, got '{indexText}'");
                    index = parsed;
                }
                selector = new ElementSelector(id, name, index,
                    Flag(Enabled, "enabled", vars), Flag(IsChecked, "checked", vars), Flag(Visible, "visible", vars));
            }
            error = null;
            return true;
        }
        catch (AutomationParseException e)
        {
            error = e.Message;
            return false;
        }
    }

    private static string? Text(ScriptValue? value, IReadOnlyDictionary<string, string> vars)
    {
        if (value is null) return null;
        return ScriptTemplate.Resolve(value.Raw, vars, out var text, out var error)
            ? text
            : throw new AutomationParseException(error!);
    }

    private static bool? Flag(ScriptValue? value, string field, IReadOnlyDictionary<string, string> vars) =>
        Text(value, vars) switch
        {
            null => null,
            "true" => true,
            "false" => false,
            var other => throw new AutomationParseException($"selector {field} must be true or false, got '{other}'"),
        };
}
