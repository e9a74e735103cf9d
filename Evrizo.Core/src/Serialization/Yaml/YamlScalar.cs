using System.Globalization;
using System.Text;

namespace Evrizo.Core.Serialization.Yaml;

/// <summary>
/// Chooses and renders the YAML form of one string so that YamlFlowReader reads back exactly that
/// string: plain where nothing in it can be mistaken for YAML syntax or for null, a literal block
/// for multi-line text, double quotes otherwise.
/// </summary>
internal static class YamlScalar
{
    /// <summary>
    /// True when the value can be written without quotes. The reader maps the plain forms of
    /// null (empty, ~, null, Null, NULL) to null, so those always need quotes.
    /// </summary>
    public static bool IsPlainSafe(string value)
    {
        if (value.Length == 0 || value is "~" or "null" or "Null" or "NULL")
        {
            return false;
        }

        // Leading or trailing blanks would be stripped, and an indicator at the start opens
        // another construct (sequence, mapping, flow collection, alias, tag, block or quoted
        // scalar, comment or directive).
        if (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[^1]) || "-?:,[]{}#&*!|>'\"%@`".Contains(value[0]))
        {
            return false;
        }

        // ": " would start a mapping value and " #" a comment; a trailing ':' reads as a key.
        // YamlDotNet also stops a plain mapping key at " *", taking it for an alias.
        if (value.Contains(": ", StringComparison.Ordinal) || value.Contains(" #", StringComparison.Ordinal)
            || value.Contains(" *", StringComparison.Ordinal) || value.EndsWith(':'))
        {
            return false;
        }

        foreach (char c in value)
        {
            if (!IsPrintable(c) || c == '\t')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A double-quoted scalar; every character that is not printable is escaped.</summary>
    public static string Quote(string value)
    {
        StringBuilder sb = new(value.Length + 2);
        sb.Append('"');

        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];

            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\0': sb.Append("\\0"); break;
                case '\a': sb.Append("\\a"); break;
                case '\b': sb.Append("\\b"); break;
                case '\t': sb.Append("\\t"); break;
                case '\n': sb.Append("\\n"); break;
                case '\v': sb.Append("\\v"); break;
                case '\f': sb.Append("\\f"); break;
                case '\r': sb.Append("\\r"); break;
                case '\u001b': sb.Append("\\e"); break;
                case '\u0085': sb.Append("\\N"); break;
                case '\u2028': sb.Append("\\L"); break;
                case '\u2029': sb.Append("\\P"); break;
                default:
                    // A well-formed surrogate pair is written as it stands; a lone surrogate
                    // cannot be encoded as UTF-8 and is escaped.
                    if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                    {
                        sb.Append(c).Append(value[++i]);
                    }
                    else if (IsPrintable(c) && !char.IsSurrogate(c))
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    }
                    break;
            }
        }

        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Multi-line text that a literal block keeps verbatim is written as one; anything else is
    /// plain when safe and double-quoted otherwise.
    /// </summary>
    public static YamlScalarStyle Classify(string value)
    {
        if (value.Contains('\n'))
        {
            return IsBlockSafe(value) ? YamlScalarStyle.LiteralBlock : YamlScalarStyle.DoubleQuoted;
        }

        return IsPlainSafe(value) ? YamlScalarStyle.Plain : YamlScalarStyle.DoubleQuoted;
    }

    /// <summary>
    /// "|" with an indentation indicator when the first content line starts with a space, and the
    /// chomping indicator that gives back the value's trailing line breaks: "-" for none, none for
    /// one, "+" for more.
    /// </summary>
    public static string BlockHeader(string value)
    {
        StringBuilder sb = new("|");

        // The content indentation is otherwise taken from the first non-empty line, which would
        // swallow that line's own leading spaces. The writer indents content by two.
        string? first = value.Split('\n').FirstOrDefault(l => l.Length > 0);

        if (first is not null && first[0] == ' ')
        {
            sb.Append('2');
        }

        if (!value.EndsWith('\n'))
        {
            sb.Append('-');
        }
        else if (value.EndsWith("\n\n", StringComparison.Ordinal))
        {
            sb.Append('+');
        }

        return sb.ToString();
    }

    /// <summary>
    /// The content lines of a literal block, without indentation; the line break the clip and keep
    /// indicators add back is left off.
    /// </summary>
    public static IEnumerable<string> BlockLines(string value)
    {
        string body = value.EndsWith('\n') ? value[..^1] : value;
        return body.Split('\n');
    }

    /// <summary>
    /// A literal block keeps every character but carriage returns, other line breaks and control
    /// characters; a line of blanks only would lose them, and a value of line breaks only has no
    /// content line to carry its indentation.
    /// </summary>
    private static bool IsBlockSafe(string value)
    {
        bool hasContent = false;

        foreach (string line in value.Split('\n'))
        {
            if (line.Length == 0)
            {
                continue;
            }

            if (line.All(c => c is ' ' or '\t') || line[0] == '\t')
            {
                return false;
            }

            foreach (char c in line)
            {
                if (c != '\t' && !IsPrintable(c))
                {
                    return false;
                }
            }

            hasContent = true;
        }

        return hasContent;
    }

    /// <summary>
    /// Characters YAML allows unescaped: printable ASCII and the printable Unicode ranges, less the
    /// line breaks YAML recognises beyond LF and the byte-order mark.
    /// </summary>
    private static bool IsPrintable(char c) =>
        c is >= ' ' and <= '~'
        || (c is >= '\u00a0' and <= '\ud7ff' && c is not ('\u2028' or '\u2029'))
        || char.IsSurrogate(c)
        || c is >= '\ue000' and <= '\ufffd' && c != '\ufeff';
}
