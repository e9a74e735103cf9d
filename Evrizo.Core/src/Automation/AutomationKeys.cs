namespace Evrizo.Core.Automation;

/// <summary>
/// The key tokens of <c>keys</c>, <c>keyDown</c> and <c>keyUp</c>: the modifiers ctrl, alt, shift
/// and win; a-z, 0-9, enter, tab, esc, space, backspace, delete, insert, home, end, pageup,
/// pagedown, up, down, left, right and f1-f12. Tokens ignore case.
/// </summary>
public static class AutomationKeys
{
    private static readonly HashSet<string> ModifierTokens = new(StringComparer.Ordinal) { "ctrl", "alt", "shift", "win" };

    private static readonly HashSet<string> NamedKeys = new(StringComparer.Ordinal)
    {
        "enter", "tab", "esc", "space", "backspace", "delete", "insert", "home", "end",
        "pageup", "pagedown", "up", "down", "left", "right",
        "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f9", "f10", "f11", "f12",
    };

    private static bool IsKey(string token) =>
        ModifierTokens.Contains(token) || NamedKeys.Contains(token)
        || (token.Length == 1 && char.IsAsciiLetterOrDigit(token[0]));

    /// <summary>
    /// Parses <c>mod+mod+key</c>: every token but the last must be a distinct modifier, and the
    /// last may be any key token (a modifier alone included).
    /// </summary>
    public static bool TryParseChord(string text, out KeyChord? chord, out string? error)
    {
        chord = null;
        var tokens = text.Split('+').Select(t => t.Trim().ToLowerInvariant()).ToList();
        foreach (var token in tokens)
        {
            if (token.Length == 0)
            {
                error = $"key chord '{text}' has an empty key";
                return false;
            }
            if (!IsKey(token))
            {
                error = $"unknown key '{token}' in '{text}'";
                return false;
            }
        }
        var modifiers = tokens[..^1];
        if (modifiers.FirstOrDefault(m => !ModifierTokens.Contains(m)) is { } stray)
        {
            error = $"'{stray}' in '{text}' is not a modifier (ctrl, alt, shift, win); only the last key may be another key";
            return false;
        }
        if (modifiers.Distinct().Count() != modifiers.Count || modifiers.Contains(tokens[^1]))
        {
            error = $"key chord '{text}' repeats a key";
            return false;
        }
        chord = new KeyChord(modifiers, tokens[^1]);
        error = null;
        return true;
    }
}
