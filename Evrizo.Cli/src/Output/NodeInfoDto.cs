namespace Evrizo.Cli.Output;

/// <summary>One entry of the <c>list-nodes</c> command's JSON catalog.</summary>
internal sealed record NodeInfoDto(string TypeId, string DisplayName, string Description, string Category);
