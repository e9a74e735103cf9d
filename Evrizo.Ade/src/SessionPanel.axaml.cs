using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

public sealed partial class SessionPanel : UserControl
{
    private SessionTabViewModel? tab;
    private int revealVersion;
    private bool revealPending;

    public SessionPanel()
    {
        InitializeComponent(true);

        // Tunnel routing lets this handler see keys before the TextBox consumes them.
        Input.AddHandler(KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);

        Feed.AddHandler(Expander.ExpandingEvent, OnToolExpanding);

        Feed.AddHandler(ScrollViewer.ScrollChangedEvent, OnScroll);

        Loaded += (_, _) =>
        {
            Bind(DataContext as SessionTabViewModel);
            Input.Focus();
        };
        // Unbinding on unload detaches the ScrollRequested handler, so a tab that outlives this
        // panel does not keep calling into it.
        Unloaded += (_, _) => Bind(null);
        DataContextChanged += (_, _) =>
        {
            // Before load, the Loaded handler does the binding.
            if (IsLoaded)
            {
                Bind(DataContext as SessionTabViewModel);
            }
        };
    }

    private async void AttachFiles(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not SessionTabViewModel session
            || TopLevel.GetTopLevel(this) is not TopLevel topLevel)
        {
            return;
        }
        try
        {
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = AdeText.Get("MessageAttachments"),
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new(AdeText.Get("ImagesAudioAndPDF"))
                    {
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.wav", "*.mp3", "*.pdf"],
                    },
                ],
            });
            await AddStorageItemsAsync(session, files);
        }
        catch (Exception fault) when (fault is ArgumentException
            or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            session.AttachmentError(fault);
        }
    }

    private async void EditPending(object? sender, RoutedEventArgs args)
    {
        // Only queued cards are editable; any other state, or a panel not hosted in a Window,
        // ignores the click.
        if (sender is not Button { DataContext: PendingCard { IsQueued: true } card }
            || DataContext is not SessionTabViewModel session
            || TopLevel.GetTopLevel(this) is not Window owner)
        {
            return;
        }
        await new EditPendingDialog(
                card.Message,
                text => session.EditPendingAsync(card.Message.Key, text))
            .ShowDialog(owner);
    }

    private void RemoveFile(object? sender, RoutedEventArgs args)
    {
        if (sender is Button { DataContext: DraftAttachment attachment }
            && DataContext is SessionTabViewModel session)
        {
            session.Attachments.Remove(attachment);
        }
    }

    // A file pick yields disposable storage items; each is copied
    // into the session and disposed whatever the outcome, and a
    // batch that fails keeps the attachments added before the failure.
    private static async Task AddStorageItemsAsync(
        SessionTabViewModel session,
        IReadOnlyList<IStorageItem> items)
    {
        try
        {
            foreach (var item in items)
            {
                if (item is not IStorageFile file)
                {
                    throw new ArgumentException(AdeText.Get("YouCanAttachFilesNotFolders"));
                }
                // Each stream is disposed before the next file opens; a non-file item aborts the
                // rest of the batch.
                using var stream = await file.OpenReadAsync();
                await session.AddFileAsync(file.Name, stream);
            }
        }
        finally
        {
            // Every item is disposed, including those after a failure that were never read.
            foreach (var item in items)
            {
                item.Dispose();
            }
        }
    }

    // Copied files paste as attachments; a clipboard image becomes
    // a PNG attachment.
    private async Task PasteAsync(SessionTabViewModel session, IClipboard clipboard)
    {
        var data = await clipboard.TryGetDataAsync();
        var files = await data.TryGetFilesAsync();
        // A null result means no files on the clipboard; that and an empty set both fall through
        // to the image path.
        var items = files?.ToArray();
        if (items is { Length: > 0 })
        {
            try
            {
                await AddStorageItemsAsync(session, items);
                return;
            }
            catch (Exception fault) when (fault is ArgumentException
                or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // A folder or vanished file cannot attach; offer any
                // image on the clipboard rather than failing the paste.
            }
        }

        var bitmap = await data.TryGetBitmapAsync();
        if (bitmap is null)
        {
            return;
        }
        try
        {
            // The encoded bytes are copied into a fresh stream starting at position zero, so the
            // reader gets the whole image.
            using var memory = new MemoryStream();
            bitmap.Save(memory);
            await session.AddFileAsync(
                AdeText.Format("ClipboardImagePng", DateTime.Now.ToString("yyyyMMdd-HHmmss")),
                new MemoryStream(memory.ToArray()));
        }
        catch (Exception fault)
        {
            session.AttachmentError(fault);
        }
        finally
        {
            // The bitmap is disposed whether encoding or adding succeeds or fails.
            bitmap.Dispose();
        }
    }

    // Ctrl+V pastes into the composer: copied files become
    // attachments, a clipboard image a PNG one. Enter, tunnel-phase
    // so the box's own newline binding never runs, fires Submit.
    private async void OnInputKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key == Key.V
            && args.KeyModifiers == KeyModifiers.Control
            && DataContext is SessionTabViewModel session
            && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            // Marked handled before the await, since routing finishes as soon as the handler
            // yields.
            args.Handled = true;
            await PasteAsync(session, clipboard);
            return;
        }
        // Shift+Enter or any other modifier falls through to the TextBox, which accepts returns.
        if (args.Key != Key.Enter || args.KeyModifiers != KeyModifiers.None)
        {
            return;
        }
        // Enter is swallowed even when Submit cannot run, so it never inserts a newline.
        args.Handled = true;
        if (tab?.Submit is System.Windows.Input.ICommand submit && submit.CanExecute(null))
        {
            submit.Execute(null);
        }
    }

    private async void ChooseOption(object? sender, SelectionChangedEventArgs args)
    {
        if (sender is not ComboBox { SelectedItem: ModelMenuItem item } picker
            || DataContext is not SessionTabViewModel session)
        {
            return;
        }
        // The SelectionChanged that the reset raises is a no-op.
        picker.SelectedItem = null;
        await session.ChooseAsync(item);
    }

    private void Bind(SessionTabViewModel? current)
    {
        if (tab == current)
        {
            return;
        }
        if (tab != null)
        {
            tab.ScrollRequested -= Reveal;
        }
        // Bumping the version cancels any reveal posted for the previous tab.
        revealVersion++;
        revealPending = false;
        tab = current;
        if (tab == null)
        {
            return;
        }
        tab.ScrollRequested += Reveal;
        // A tab that stopped following is restored to its remembered row; a following one jumps to
        // its last row.
        if (tab.RevealRow is { } row && !tab.FollowsTail)
        {
            Reveal(row);
        }
        else if (tab.FollowsTail && tab.Rows.Count > 0)
        {
            Reveal(tab.Rows[^1].Index);
        }
    }

    // Expanding a tool line is the reader's own gesture: it stops
    // following the tail so the growth does not drag the viewport
    // to the end.
    private void OnToolExpanding(object? sender, CancelRoutedEventArgs args)
    {
        if (tab != null && args.Source is Expander { DataContext: RoundCalls or FeedRowViewModel { IsTool: true } })
        {
            tab.FollowsTail = false;
        }
    }

    // A height change at the bottom carries the viewport down; once
    // the reader has scrolled away it owns the viewport. Only a user
    // scroll may re-engage following.
    private void OnScroll(object? sender, ScrollChangedEventArgs args)
    {
        if (args.Source is not ScrollViewer viewer
            || Feed.Scroll != viewer
            || tab is null)
        {
            return;
        }
        // The 1.0 tolerance absorbs fractional layout rounding, so a viewport a fraction of a
        // pixel short of the maximum still counts as at the bottom.
        bool above = viewer.Offset.Y < viewer.ScrollBarMaximum.Y - 1.0;
        if (args.ExtentDelta.Y != 0 || args.ViewportDelta.Y != 0)
        {
            // Adapted recycled rows report extent movements above the
            // visible bottom while the viewport is still clamped to the
            // old maximum. Continue following the true bottom until
            // Avalonia emits a usable user-offset scroll notification.
            if (above && tab.FollowsTail)
            {
                viewer.ScrollToEnd();
                return;
            }
            tab.SetViewportAboveBottom(above);
            return;
        }
        tab.SetViewportAboveBottom(above);
        // While a reveal is queued its own scroll must not decide following, and a change with no
        // vertical offset movement is no reader gesture.
        if (revealPending || args.OffsetDelta.Y == 0)
        {
            return;
        }
        // Following resumes only at the bottom with the newest row loaded: if the last shown row's
        // Index plus one falls short of State's count, later rows are not yet in the feed.
        tab.FollowsTail = !above
            && tab.Rows.Count > 0
            && tab.State?.Count == tab.Rows[^1].Index + 1;
    }

    // The requested row is brought into view once late layout passes
    // have reported their heights; a reader following the tail settles
    // at the bottom instead, if still following then. A newer request
    // or a rebind cancels a pending one.
    private void Reveal(int index)
    {
        var current = tab;
        // Whether to settle at the tail is captured at request time; the callback also checks
        // FollowsTail again, so scrolling away before it runs wins.
        bool tail = current?.FollowsTail ?? false;
        // Each request takes a fresh version; the posted callback runs only if no later request or
        // Bind has bumped it since.
        int version = ++revealVersion;
        revealPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            if (current is null || version != revealVersion)
            {
                return;
            }
            // Forces pending measures first so ScrollToEnd and ScrollIntoView see current heights
            // rather than stale estimates.
            Feed.UpdateLayout();
            revealPending = false;
            if (tail)
            {
                if (current.FollowsTail
                    && Feed.Scroll is ScrollViewer viewer)
                {
                    viewer.ScrollToEnd();
                    current.SetViewportAboveBottom(false);
                }
                return;
            }
            if (current.DisplayItem(index) is { } target)
            {
                Feed.ScrollIntoView(target);
            }
        }, DispatcherPriority.Loaded);
    }
}
