/*
 * Lets bold spans containing inline code or links render through Markdown.Avalonia. Prepare must
 * run on the text first: it swaps each such single-line span for a placeholder token and stores
 * the span's inner text. The parser registered in Setup then matches each token and emits a bold
 * inline built by parsing the stored text as inline markdown.
 */
using System.Text;
using System.Text.RegularExpressions;

using ColorTextBlock.Avalonia;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

using Markdown.Avalonia;
using Markdown.Avalonia.Parsers;
using Markdown.Avalonia.Plugins;

namespace Evrizo.Ade;

internal sealed class NestedStrongSpans : IMdAvPlugin
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UsePreciseSourceLocation().Build();
    /// <summary>
    /// A private-use character plus a fresh GUID keeps tokens from colliding with ordinary text or
    /// with another instance's tokens.
    /// </summary>
    private readonly string prefix = $"\uE000{Guid.NewGuid():N}:";
    private readonly List<string> contents = [];

    internal string Prepare(string text)
    {
        // Cleared on each call, so token numbers index only the latest prepared text.
        this.contents.Clear();
        // Fast path: text with no "**", or with no backtick or bracket, is returned unchanged.
        if (!text.Contains("**", StringComparison.Ordinal) || text.IndexOfAny(['`', '[']) < 0)
        {
            return text;
        }
        var document = Markdig.Markdown.Parse(text, Pipeline);
        var prepared = new StringBuilder();
        var copied = 0;
        foreach (var emphasis in document.Descendants<EmphasisInline>())
        {
            // Only double-asterisk emphasis is taken, and spans starting inside an already
            // replaced region are skipped.
            if (emphasis.DelimiterChar != '*' || emphasis.DelimiterCount != 2 || emphasis.Span.Start < copied)
            {
                continue;
            }
            var children = emphasis.Descendants().ToArray();
            if (!children.Any(child => child is CodeInline or LinkInline))
            {
                continue;
            }
            var raw = text.AsSpan(emphasis.Span.Start, emphasis.Span.Length);
            if (raw.Contains('\n'))
            {
                continue;
            }
            prepared.Append(text.AsSpan(copied, emphasis.Span.Start - copied));
            prepared.Append(this.prefix).Append(this.contents.Count).Append('\uE001');
            // Drops the two delimiters on each side. "**see `x`**" stores "see `x`" under the next
            // index.
            this.contents.Add(raw[2..^2].ToString());
            // Markdig span ends are inclusive, hence the +1.
            copied = emphasis.Span.End + 1;
        }
        // When nothing was replaced, the original string is returned.
        return copied is 0 ? text : prepared.Append(text.AsSpan(copied)).ToString();
    }

    public void Setup(SetupInfo info)
        => info.Register(new StrongParser(this.prefix, this.contents));

    private sealed class StrongParser(string prefix, List<string> contents)
        : InlineParser(new Regex(Regex.Escape(prefix) + @"(\d+)\uE001"), "NestedStrong")
    {
        public override IEnumerable<CInline> Convert(
            string text,
            Match match,
            IMarkdownEngine engine,
            out int begin,
            out int end)
        {
            begin = match.Index;
            end = begin + match.Length;
            return [new CBold(((IMarkdownEngine2)engine).ParseGamutInline(
                contents[int.Parse(match.Groups[1].Value)]))];
        }
    }
}
