using System.Diagnostics.CodeAnalysis;

namespace Evrizo.Core.Abstractions;

/// <summary>
/// One output mapping line: a port name, its kind and the JSONPath whose value it carries,
/// written <c>name:Kind = $.path</c> (the kind may be left out for <see cref="PortKind.Data"/>).
/// </summary>
public sealed record JsonPathPort(string Name, string Path, PortKind Kind)
{
    public static bool TryParse(string? text, [NotNullWhen(true)] out JsonPathPort? port)
    {
        port = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var equals = text.IndexOf('=');
        if (equals < 0) return false;
        var path = text[(equals + 1)..].Trim();
        if (path.Length == 0 || path[0] != '$') return false;
        if (!PortText.TryParseNameAndKind(text[..equals], out var name, out var kind)) return false;
        port = new JsonPathPort(name, path, kind);
        return true;
    }

    public string Serialize() => $"{Name}:{Kind} = {Path}";
}
