namespace Evrizo.UiAutomation.Windows;

/// <summary>
/// A test-authored assertion or step failure (e.g. <c>openNotePreview failed: …</c>,
/// an <c>assert</c>/<c>expect</c> mismatch, a malformed step value). Distinct from an
/// <i>infrastructure</i> fault (a COM/UIA exception or any other .NET exception): only
/// these carry <c>FailureKind.Assertion</c>, so the runner's retry loop retries genuine
/// flakiness but fails fast on infrastructure problems.
/// </summary>
internal sealed class AutomationFailure : Exception
{
    /// <summary>
    /// Carries only a message; the assertion classification rests on the exception type alone, so
    /// wrapping other exceptions in this type would make them retryable.
    /// </summary>
    public AutomationFailure(string message) : base(message) { }
}
