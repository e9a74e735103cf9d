using System.Diagnostics.CodeAnalysis;

namespace Evrizo.Core.Abstractions;

/// <summary>
/// One declared flow variable: a name, its kind and whether it is required, written
/// <c>name:Kind</c>, or <c>name?:Kind</c> when optional (the kind may be left out for
/// <see cref="PortKind.Data"/>).
/// </summary>
public sealed record FlowPortVariable(string Name, PortKind Kind, bool Required)
{
    public static bool TryParse(string? text, [NotNullWhen(true)] out FlowPortVariable? variable)
    {
        variable = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var colon = text.IndexOf(':');
        var namePart = (colon < 0 ? text : text[..colon]).Trim();
        var required = true;
        if (namePart.EndsWith('?'))
        {
            required = false;
            namePart = namePart[..^1].TrimEnd();
        }
        var rest = colon < 0 ? namePart : namePart + text[colon..];
        if (!PortText.TryParseNameAndKind(rest, out var name, out var kind)) return false;
        variable = new FlowPortVariable(name, kind, required);
        return true;
    }

    public string Serialize() => $"{Name}{(Required ? "" : "?")}:{Kind}";
}

/// <summary>Shared reading of the <c>name[:Kind]</c> head of port declaration lines.</summary>
internal static class PortText
{
    /// <summary>
    /// A name is a letter or underscore followed by letters, digits, underscores or hyphens; the
    /// kind is a <see cref="PortKind"/> name in any case.
    /// </summary>
    public static bool TryParseNameAndKind(string text, out string name, out PortKind kind)
    {
        kind = PortKind.Data;
        var colon = text.IndexOf(':');
        name = (colon < 0 ? text : text[..colon]).Trim();
        if (!IsName(name)) return false;
        if (colon < 0) return true;
        var kindText = text[(colon + 1)..].Trim();
        return kindText.Length > 0 && !char.IsAsciiDigit(kindText[0])
            && Enum.TryParse(kindText, ignoreCase: true, out kind) && Enum.IsDefined(kind);
    }

    private static bool IsName(string name)
        => name.Length > 0 && (char.IsAsciiLetter(name[0]) || name[0] == '_')
            && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-');
}
