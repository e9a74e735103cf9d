using System.Windows.Forms;

namespace Evrizo.UiAutomation.Windows;

/// <summary>
/// Clipboard access on a short-lived STA thread. The Windows Forms Clipboard is
/// STA-bound, so calling it directly would throw on the app's MTA interpreter
/// thread. Mirrors macOS's <c>pbcopy</c>/<c>pbpaste</c> <c>clipboardText</c>/
/// <c>setClipboardText</c> (single plain-text item); raw <see cref="Clipboard"/>
/// interop rather than <c>System.Windows</c> (Avalonia apps may not reference
/// WPF, and Evrizo.Core must stay platform-free). Bounded so a blocking clipboard
/// (held open by another app) fails cleanly instead of wedging the CLI.
/// </summary>
internal static class ClipboardSta
{
    private const int PollMs = 100;
    private const long ClipboardTimeoutMs = 5000;

    public static string GetText(CancellationToken ct) =>
        Run(() => Clipboard.ContainsText() ? Clipboard.GetText() : "", ct);

    public static void SetText(string text, CancellationToken ct) =>
        Run(() =>
        {
            // An empty or null text clears the clipboard instead of setting an empty string.
            if (string.IsNullOrEmpty(text)) Clipboard.Clear();
            else Clipboard.SetText(text);
            return true;
        }, ct);

    private static T Run<T>(Func<T> op, CancellationToken ct)
    {
        T result = default!;
        Exception? failure = null;
        var t = new Thread(() =>
        {
            try { result = op(); }
            catch (Exception e) { failure = e; }
        }) { IsBackground = true };
        // The apartment state must be set before Start; setting it afterwards throws.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();

        var start = Environment.TickCount64;
        // Polls in 100ms slices so cancellation is noticed within about one slice; the timeout
        // check allows up to 5000ms plus one slice.
        while (!t.Join(PollMs))
        {
            if (ct.IsCancellationRequested)
                throw new AutomationFailure("clipboard operation cancelled");
            if (Environment.TickCount64 - start >= ClipboardTimeoutMs)
                throw new AutomationFailure("clipboard operation timed out");
        }
        // Any exception from the clipboard call becomes an AutomationFailure, so a clipboard fault
        // counts as an assertion failure rather than an infrastructure one.
        if (failure is not null)
            throw new AutomationFailure("clipboard: " + failure.Message);
        return result;
    }

    private static void Run(Action op, CancellationToken ct) =>
        Run(() => { op(); return true; }, ct);
}
