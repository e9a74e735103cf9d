namespace Evrizo.Core.Automation;

/// <summary>
/// Why a step failed: a check of the script's own (worth retrying, the UI may just be slow) or a
/// fault of the automation machinery (not worth retrying).
/// </summary>
public enum FailureKind
{
    Assertion,
    Infrastructure,
}
