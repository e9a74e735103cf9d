namespace Evrizo.Core.Project;

/// <summary>
/// A reference from one project file to another, such as a flow that runs another flow.
/// </summary>
/// <param name="Property">Where in the referring file the reference sits, when the provider knows.</param>
public sealed record ProjectReference(string FromPath, string ToPath, string? Property);
