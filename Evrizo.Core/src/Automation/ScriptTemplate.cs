using System.Text;

namespace Evrizo.Core.Automation;

/// <summary>
/// <c>${name}</c> substitution in script arguments. A name is a letter or underscore followed by
/// letters, digits or underscores; there are no expressions and no escapes, and a <c>$</c> not
/// followed by <c>{</c> is plain text.
/// </summary>
public static class ScriptTemplate
{
    /// <summary>True when the text holds a <c>${</c>, well formed or not.</summary>
    public static bool HasReference(string text) => text.Contains("${", StringComparison.Ordinal);

    /// <summary>Checks that every <c>${</c> is closed and names a valid variable.</summary>
    public static bool ValidateSyntax(string text, out string? error) =>
        Substitute(text, null, out _, out error);

    /// <summary>
    /// Replaces every reference with its variable's value; fails on bad syntax or a variable that
    /// <paramref name="vars"/> does not hold.
    /// </summary>
    public static bool Resolve(string raw, IReadOnlyDictionary<string, string> vars, out string? text, out string? error) =>
        Substitute(raw, vars, out text, out error);

    private static bool Substitute(string raw, IReadOnlyDictionary<string, string>? vars, out string? text, out string? error)
    {
        var sb = new StringBuilder(raw.Length);
        var pos = 0;
        while (true)
        {
            var start = raw.IndexOf("${", pos, StringComparison.Ordinal);
            if (start < 0) break;
            var end = raw.IndexOf('}', start + 2);
            if (end < 0)
                return Failed($"unclosed '${{' in '{raw}'", out text, out error);
            var name = raw[(start + 2)..end];
            if (!IsName(name))
                return Failed($"invalid variable reference '${{{name}}}'", out text, out error);
            sb.Append(raw, pos, start - pos);
            if (vars is not null)
            {
                if (!vars.TryGetValue(name, out var value))
                    return Failed($"unknown variable '{name}'", out text, out error);
                sb.Append(value);
            }
            pos = end + 1;
        }
        sb.Append(raw, pos, raw.Length - pos);
        text = sb.ToString();
        error = null;
        return true;
    }

    private static bool IsName(string name) =>
        name.Length > 0
        && (char.IsAsciiLetter(name[0]) || name[0] == '_')
        && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    private static bool Failed(string message, out string? text, out string? error)
    {
        text = null;
        error = message;
        return false;
    }
}
