/*
 * Turns file paths in reply Markdown into links. One combined regex scans the text, and the
 * callback either keeps each match or rewrites it as [label](destination). Code blocks, existing
 * links and URLs match first and come back unchanged, so paths inside them are never linked.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Evrizo.Ade;

/// Adds navigation targets to unambiguous completed-reply file paths while leaving code
/// literals, existing links, and transcript rows untouched.
internal static partial class ReplyFileLinks
{
    private const string Segment = @"[\w.-]+";
    private const string Extension = @"[A-Za-z][A-Za-z0-9]{0,11}";
    private const string Path = @"(?:[\w.-]+[/\\])+[\w.-]+\." + Extension;
    private const string RootFile = @"[\w-][\w.-]*\.(?i:cs|csproj|sln|md|txt|json|ya?ml|xml|axaml|xaml|js|ts|tsx|jsx|py|ps1|sh|toml|rs|go|cpp|h|css|html)";
    private const string Location = @"(?::\d+(?::\d+)?|#L\d+(?:-L?\d+)?)?";
    /// <summary>
    /// A fence closes only on the same run of backticks or tildes it opened with; an unclosed fence
    /// covers the rest of the reply.
    /// </summary>
    private const string CodeBlock = @"^ {0,3}(?<fence>`{3,}|~{3,})[^\n]*\n.*?(?:^ {0,3}\k<fence>[ \t]*\r?$|\z)|^(?:    |\t)[^\n]*";
    private const string CodeLabelLink = @"\[`(?<label>[^`\]\n]+)`\](?<destination>\([^()\n]+\))";
    private const string ExistingLink = @"!?\[[^\]\n]*\]\([^\n]*?\)|(?:[a-zA-Z][a-zA-Z0-9+.-]*://|mailto:)\S+";
    private const string CodeSpan = @"(?<ticks>`+)(?<code>[^`\n]+)\k<ticks>";
    private const string BarePath = @"(?<![\w./\\:@-])(?<path>" + Path + "|" + RootFile + ")" + Location + @"(?![\w/\\@-])";

    [GeneratedRegex(CodeBlock + "|" + CodeLabelLink + "|" + ExistingLink + "|" + CodeSpan + "|" + BarePath,
        RegexOptions.Multiline | RegexOptions.Singleline)]
    private static partial Regex Tokens();

    [GeneratedRegex($@"^(?<path>(?:{Segment}[/\\])*{Segment}(?: {Segment})*\.{Extension}){Location}$")]
    private static partial Regex CodePath();

    internal static string Format(string reply) =>
        Tokens().Replace(reply, token =>
        {
            var label = token.Groups["label"];
            if (label is { Success: true })
                return $"[{label.Value}]{token.Groups["destination"].Value}";
            var original = token.Value;
            var path = token.Groups["path"];
            var code = token.Groups["code"];
            if (code is { Success: true })
            {
                original = code.Value;
                // A code span is linked only when its whole text is a path, with spaces allowed
                // inside names; otherwise the span keeps its backticks.
                path = CodePath().Match(original).Groups["path"];
            }
            if (!path.Success) return token.Value;
            // The location suffix stays out of the destination, so the span src\A B.cs:12 becomes
            // [src\A B.cs:12](src/A%20B.cs).
            var destination = string.Join('/', path.Value.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
            return $"[{original}]({destination})";
        });
}
