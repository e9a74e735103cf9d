namespace Evrizo.Core.Abstractions;

/// <summary>A message's place among the parts of one scattered whole: part <see cref="Index"/> of <see cref="Count"/>.</summary>
public sealed record PartsFrame(string Id, int Index, int Count);
