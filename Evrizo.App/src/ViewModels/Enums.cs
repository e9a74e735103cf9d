namespace Evrizo.App.ViewModels;

/// <summary>
/// Runtime execution state of a node.
/// </summary>
public enum NodeExecutionState
{
    Idle,
    Running,
    Paused,
    Success,
    Failed,
    Skipped
}

/// <summary>
/// Badge role showing whether a node opens a scope, closes it, or sits inside it.
/// </summary>
public enum ScopeBadgeRole
{
    Opener,
    Closer,
    Interior
}

/// <summary>
/// Response from the save/discard/cancel prompt.
/// </summary>
public enum SaveDiscardCancel
{
    Save,
    Discard,
    Cancel
}
