namespace Evrizo.Core.Project;

/// <summary>
/// A renamed flow's new path and the files whose references to it were rewritten.
/// </summary>
public sealed record RenameFlowResult(string NewPath, IReadOnlyList<string> RewrittenFiles);
