namespace Evrizo.Cli.Output;

/// <summary>The <c>organize</c> command's JSON result; <paramref name="Nodes"/> is null on error.</summary>
internal sealed record OrganizeResultDto(bool Organized, int? Nodes, string? Error);
