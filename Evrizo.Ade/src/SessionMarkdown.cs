/*
 * Renders agent replies as Markdown. Pointer movement over a link shows its target as a tooltip,
 * and a context request on a local file link in an agent row opens a menu whose items call
 * actOnFile with Open, Run or Reveal. ActOnFileAsync resolves the path through the window's
 * ShellViewModel, using a picker over the matches under the shell root. OpenLink handles clicked
 * links: absolute http, https and mailto URIs go to the platform launcher, and anything LocalPath
 * accepts goes to OpenFileAsync.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using ColorDocument.Avalonia;
using ColorTextBlock.Avalonia;
using Evrizo.Shared.Ade;
using Markdown.Avalonia;

namespace Evrizo.Ade;

/// <summary>
/// Markdown renderer for agent replies. Hovered links show their target as a tooltip, and local
/// file links in agent replies offer open, run and reveal actions.
/// </summary>
public sealed partial class SessionMarkdown : MarkdownScrollViewer
{
    readonly SelectionDocumentEngine documents;
    readonly Func<string, ReplyFileAction, Task> actOnFile;

    /// <summary>Clears the selection held by the last transformed document.</summary>
    internal void ClearSelection() => documents.Current?.UnSelect();

    public SessionMarkdown() : this(null, null) { }

    Task ActOnFileAsync(string path, ReplyFileAction action)
    {
        // Completes without doing anything unless the control sits in a Window whose DataContext
        // is a ShellViewModel with a non-empty Root.
        if (TopLevel.GetTopLevel(this) is not Window owner || owner.DataContext is not ShellViewModel shell
            || shell.Root.Length == 0)
            return Task.CompletedTask;
        if (action == ReplyFileAction.Open)
            return shell.OpenFileAsync(path, matches => ReplyFilePicker.Choose(owner, shell.Root, matches));
        // Any action other than Open or Run falls through to Reveal.
        var actions = new DesktopFileActions(owner.Launcher);
        return shell.WithReplyFileAsync(path, matches => ReplyFilePicker.Choose(owner, shell.Root, matches),
            action == ReplyFileAction.Run ? actions.RunAsync : actions.RevealAsync);
    }

    void OnFileContextRequested(object sender, ContextRequestedEventArgs e)
    {
        // Only rows of agent replies get the file menu, and only when the pointer position can be
        // mapped into the text block.
        if (DataContext is not FeedRowViewModel { IsAgent: true } || e.Source is not CTextBlock block
            || !e.TryGetPosition(block, out var position))
            return;
        var path = OpenLink.LocalPath(LinkAt(block, position));
        if (path == null)
            return;
        var menu = new ContextMenu();
        Add(AdeText.Get("Open"), ReplyFileAction.Open);
        Add(AdeText.Get("Run"), ReplyFileAction.Run);
        Add(AdeText.Get("ShowInFileManager"), ReplyFileAction.Reveal);
        // Closes the hover tooltip so it does not stay open over the menu.
        ToolTip.SetIsOpen(this, false);
        menu.Open(block);
        // Marking the event handled stops it from routing further up the tree.
        e.Handled = true;

        void Add(string header, ReplyFileAction action)
        {
            var item = new MenuItem { Header = header };
            item.Click += async (_, _) => await actOnFile(path, action);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Maps the point to a character index in the block and asks LinkIn for the link around that
    /// index; anything else yields null.
    /// </summary>
    static string LinkAt(CTextBlock block, Avalonia.Point position)
        => block.CalcuatePointerFrom(position.X, position.Y) is PhysicalTextPointer { Index: var index }
            && LinkIn(block.Content, null, ref index, out var target) ? target : null;

    Task<bool> LaunchUriAsync(Uri uri) => TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(uri)
        ?? Task.FromResult(false);

    Task OpenFileAsync(string path) => actOnFile(path, ReplyFileAction.Open);

    /// <summary>
    /// Shows the target of the hovered link as a tooltip; a new tooltip is shown only when the
    /// target changes, avoiding redundant tooltip layout work.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var target = e.Source is CTextBlock block
            ? LinkAt(block, e.GetPosition(block))
            : null;
        // The tip is replaced only when the target differs. Closing it before the swap and
        // reopening only for a non-null target leaves no tooltip once the pointer leaves a link.
        if (!Equals(ToolTip.GetTip(this), target)) {
            ToolTip.SetIsOpen(this, false);
            ToolTip.SetTip(this, target);
            if (target != null)
                ToolTip.SetIsOpen(this, true);
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        ToolTip.SetIsOpen(this, false);
        ToolTip.SetTip(this, null);
    }

    /// <summary>
    /// Records each document it builds in Current so ClearSelection can unselect it later; the text
    /// first goes through StrongSpans.Prepare.
    /// </summary>
    sealed class SelectionDocumentEngine : Markdown.Avalonia.Markdown, Markdown.Avalonia.IMarkdownEngine2
    {
        public DocumentElement Current { get; private set; }
        internal NestedStrongSpans StrongSpans { get; } = new();
        DocumentElement Markdown.Avalonia.IMarkdownEngine2.TransformElement(string text)
            => Current = base.TransformElement(StrongSpans.Prepare(text));
    }

    /// <summary>
    /// Ignores the values passed to its setters and returns null for every image path, so no image
    /// resource is resolved.
    /// </summary>
    sealed class NoExternalImages : Markdown.Avalonia.Utils.IPathResolver
    {
        public string AssetPathRoot { set { } }
        public System.Collections.Generic.IEnumerable<string> CallerAssemblyNames { set { } }
        public Task<Stream> ResolveImageResource(string relativeOrAbsolutePath) => null;
    }

    sealed class OpenLink : System.Windows.Input.ICommand
    {
        Func<Uri, Task<bool>> launch;
        Func<string, Task> openFile;
        public OpenLink(Func<Uri, Task<bool>> launch, Func<string, Task> openFile)
        {
            this.launch = launch;
            this.openFile = openFile;
        }
        public event EventHandler CanExecuteChanged { add { } remove { } }
        /// <summary>
        /// Accepts only absolute URIs with the http, https or mailto scheme.
        /// </summary>
        static Uri Destination(object parameter) => parameter is string text
            && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http" or "mailto" ? uri : null;
        internal static string LocalPath(object parameter)
        {
            if (parameter is not string text || string.IsNullOrWhiteSpace(text)) return null;
            var target = text.Split('#', 2)[0];
            if (target.Length == 0) return null;
            if (target.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                // Only host-less file URIs pass; on Windows the example above yields LocalPath
                // "C:\a.txt".
                if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || uri.Host.Length != 0) return null;
                target = uri.LocalPath;
            }
            else
            {
                // Percent escapes are decoded, so "docs/a%20b.md" becomes "docs/a b.md". A decoded
                // absolute URI that is not a file URI, such as an https link, is rejected.
                target = Uri.UnescapeDataString(target);
                if (Uri.TryCreate(target, UriKind.Absolute, out var uri)
                    && !uri.IsFile)
                    return null;
            }
            // On Windows, "/C:/a.txt" loses its leading slash and becomes "C:/a.txt".
            if (OperatingSystem.IsWindows() && target.Length > 3 && target[0] == '/'
                && char.IsAsciiLetter(target[1]) && target[2] == ':'
                && Path.IsPathFullyQualified(target[1..]))
                target = target[1..];
            // Rejects paths beginning with two slashes in either direction, as well as paths
            // containing invalid path characters.
            if (target.Replace('\\', '/').StartsWith("//") || target.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return null;
            return target;
        }
        public bool CanExecute(object parameter) => Destination(parameter) != null || LocalPath(parameter) != null;
        /// <summary>
        /// Because the method is async void, an escaping exception would surface on the
        /// synchronization context, so failures are traced as warnings instead.
        /// </summary>
        public async void Execute(object parameter)
        {
            try
            {
                // External URIs win over local paths, and the launcher's bool result is ignored.
                if (Destination(parameter) is { } uri) await launch(uri);
                else if (LocalPath(parameter) is { } path) await openFile(path);
            }
            catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("Cannot open link: {0}", ex.Message); }
        }
    }
}
