using Evrizo.Infrastructure.Local;
using Evrizo.Shared.Ade;

namespace Evrizo.Ade;

/// <summary>One rail entry: identity (<see cref="Tab"/>) plus display state.
/// The content is fully determined by Tab.Kind/Ref, so a status change can never
/// rebind a tab to another document. <see cref="Status"/> derives from the session
/// indicator and updates ride on the XAML bindings.</summary>
public sealed record RailItem(TabKey Tab, string Title, Attention? Attention = null)
{
  /// <summary>State chip for a session item — what it’s doing, in which folder.</summary>
  public SessionIndicator? Indicator { get; init; }

  /// <summary>Label of the indicator, empty when there is none.</summary>
  public string Status => Indicator?.Label ?? "";

  public bool IsActive { get; init; }

  /// <summary>True while the session asks a question (amber); the light goes out on
  /// answer or exit. Attention outranks the status dot on the same item.</summary>
  public bool IsWaiting => Attention is not null;

  /// <summary>Origin mark for flows. Waiting items show the attention badge instead;
  /// sessions color themselves by lifecycle.</summary>
  public bool IsFlow => Tab.Kind == "flow" && !IsWaiting;

  /// <summary>Anything that is neither a flow nor waiting is a session.</summary>
  public bool IsSession => !IsFlow && !IsWaiting;

  /// <summary>
  /// Waiting items never show the icon, because both IsSession and IsFlow are false for them. Flows
  /// show it only when they carry an indicator.
  /// </summary>
  public bool ShowStatusIcon => IsSession || (IsFlow && Indicator is not null);

  /// <summary>Parent folder relative to the project root — orientation for same-named
  /// flows in different folders. Empty for top-level. Derived in the projection; an
  /// item without it can never say its folder is wrong.</summary>
  public string Folder { get; private init; } = "";

  /// <summary>Full relative path on disk — the truth the index line cannot dim away.</summary>
  string? RelativePath { get; init; }

  /// <summary>Tooltip: the full relative path on disk when known — the index line may
  /// dim the container, and the complete truth must still be one hover away.</summary>
  public string Tip => RelativePath ?? AccessibleName;

  /// <summary>What a screen reader announces, terse line first then its worth.</summary>
  public string AccessibleName =>
    Folder.Length > 0 ? $"{Title} · {Folder}"
    : Status.Length > 0 ? $"{Title} · {Status}"
    : Title;

  /// <summary>
  /// This makes any plain text rendering of the item match what a screen reader announces.
  /// </summary>
  public override string ToString() => AccessibleName;

  /// <summary>Flow KindRef is the path on disk, so opening is keyed by it and can
  /// never fall back to the last opened file.</summary>
  internal static RailItem Flow(string root, string path)
  {
    // This is kept as RelativePath, so the tooltip shows the path relative to root, not the
    // absolute one.
    var relative = Path.GetRelativePath(root, path);
    // Path.GetDirectoryName returns an empty string for a bare file name, e.g. root "/p" and path
    // "/p/a.flow" give relative "a.flow" and folder "", which becomes "." below.
    var folder = Path.GetDirectoryName(relative);
    // A flow directly under "flows" gets an empty Folder, so AccessibleName falls back to the
    // status or the bare title. A flow at the root gets "." so it still reads as a folder, e.g. "a
    // · .".
    return new(new TabKey("flow", path), Path.GetFileNameWithoutExtension(path))
    {
      RelativePath = relative,
      Folder = AdePaths.PathComparer.Equals(folder, "flows") ? ""
        : string.IsNullOrEmpty(folder) ? "." : folder,
    };
  }
}
