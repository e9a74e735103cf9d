using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ColorTextBlock.Avalonia;
using Markdown.Avalonia;

namespace Evrizo.Ade;

public sealed partial class SessionMarkdown
{
    /// <summary>
    /// <paramref name="actOnFile"/> handles the file actions of reply links (by default through
    /// the shell window), <paramref name="launch"/> opens web and mail links (by default through
    /// the window's launcher).
    /// </summary>
    public SessionMarkdown(Func<string, ReplyFileAction, Task>? actOnFile, Func<Uri, Task<bool>>? launch)
    {
        InitializeComponent();
        documents = new SelectionDocumentEngine();
        Engine = documents;
        this.actOnFile = actOnFile ?? ActOnFileAsync;
        var plugins = new MdAvPlugins
        {
            PathResolver = new NoExternalImages(),
            HyperlinkCommand = new OpenLink(launch ?? LaunchUriAsync, OpenFileAsync),
        };
        plugins.Plugins.Add(documents.StrongSpans);
        Plugins = plugins;
        ContextRequested += OnFileContextRequested;
    }

    /// <summary>
    /// True when the character at <paramref name="index"/>, counting the runs' characters in
    /// reading order, lies in <paramref name="inlines"/>; <paramref name="target"/> is then the
    /// target of the hyperlink around it, or null outside a link. Otherwise the index is moved
    /// past these inlines.
    /// </summary>
    static bool LinkIn(IEnumerable<CInline> inlines, CHyperlink link, ref int index, out string target)
    {
        foreach (var inline in inlines)
        {
            if (inline is CRun run)
            {
                var length = run.Text?.Length ?? 0;
                if (index < length)
                {
                    target = link?.CommandParameter;
                    return true;
                }
                index -= length;
            }
            else if (inline is CSpan span && LinkIn(span.Content, span as CHyperlink ?? link, ref index, out target))
                return true;
        }
        target = null;
        return false;
    }
}
