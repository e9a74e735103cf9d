using Evrizo.Core.Execution;

namespace Evrizo.Cli.Input;

/// <summary>Thrown for a malformed <c>--var</c> / <c>--vars-file</c> assignment.</summary>
internal sealed class VariableParseException : Exception
{
    public VariableParseException(string message) : base(message) { }
}

/// <summary>
/// Parses the CLI's two variable-assignment surfaces into a <c>name → value</c>
/// dictionary. One grammar — <c>NAME=value</c> — shared by the <c>--var</c> flag and
/// the <c>--vars-file</c> lines; each assignment splits on its <b>first</b> <c>=</c>
/// so values may contain <c>=</c>. A malformed token or file line fails via
/// <see cref="VariableParseException"/>.
/// </summary>
internal static class VariableArguments
{
    /// <summary>
    /// Parses <c>--var NAME=value</c> tokens. Each token splits on its <b>first</b>
    /// <c>=</c>; a token without one is malformed (<see cref="VariableParseException"/>)
    /// and the name must be a valid variable name. Repeated names overwrite — the last
    /// occurrence wins.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseFlags(
        IReadOnlyList<string> tokens)
    {
        // Ordinal comparison makes names case-sensitive, so "Name" and "NAME" are separate
        // variables.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var token in tokens)
        {
            var (name, value) = SplitAssignment(token, "--var value");
            // Assigning by indexer rather than Add lets a later repeated name replace an earlier
            // one instead of throwing.
            result[name] = value;
        }
        return result;
    }

    /// <summary>
    /// Parses a <c>--vars-file</c> body: one <c>NAME=value</c> per line, with LF
    /// separators (a trailing CR is stripped from each line), blank lines and lines
    /// whose first non-whitespace character is <c>#</c> skipped. Values are taken
    /// as-is after the first <c>=</c>. A non-blank, non-comment line without <c>=</c>
    /// is malformed (<see cref="VariableParseException"/>).
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseFile(string content)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Splitting only on LF and trimming CR accepts both LF and CRLF files; a trailing newline
        // yields a blank line that is skipped.
        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var trimmed = line.TrimStart();
            // The comment check looks at the left-trimmed line, but the untrimmed line is parsed,
            // so leading spaces are removed only from the name.
            if (trimmed.Length == 0 || trimmed[0] == '#') continue;
            var (name, value) = SplitAssignment(line, "vars-file line");
            // As with flags, a later line wins over an earlier line with the same name.
            result[name] = value;
        }
        return result;
    }

    // Shared by both label sites: "invalid {what} 'text': expected NAME=value." and
    // "invalid variable name 'x' in {what}: names must match [A-Za-z0-9_]+.".
    private static (string Name, string Value) SplitAssignment(string text, string what)
    {
        int sep = text.IndexOf('=');
        if (sep < 0)
        {
            throw new VariableParseException(
                $"invalid {what} '{text}': expected NAME=value.");
        }

        // Only the name is trimmed. The value keeps leading and trailing spaces, so "A = b" gives
        // the value " b".
        string name = text[..sep].Trim();
        // An empty value is allowed: "A=" gives the empty string.
        string value = text[(sep + 1)..];
        if (!VariableName.IsValid(name))
        {
            throw new VariableParseException(
                $"invalid variable name '{name}' in {what}: names must match [A-Za-z0-9_]+.");
        }
        return (name, value);
    }
}
