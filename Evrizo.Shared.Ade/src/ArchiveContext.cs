namespace Evrizo.Shared.Ade;

/// <summary>Transcript storage referenced by a provider handoff archive.</summary>
public sealed record ArchiveContext(string Folder, string AgentId) {
  /// <summary>Live Codex transcript directory.</summary>
  public string DirectoryPath =>
    System.IO.Path.Combine(Folder, "context-" + AgentId);

  /// <summary>Provider-neutral sibling transcript file.</summary>
  public string DetachedTranscript => DirectoryPath + ".messages.json";

  /// <summary>Whether any restorable transcript is present.</summary>
  public bool Exists =>
    System.IO.Directory.Exists(DirectoryPath) || System.IO.File.Exists(DetachedTranscript);
}
