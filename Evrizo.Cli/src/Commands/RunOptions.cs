namespace Evrizo.Cli.Commands;

/// <summary>evrizo run flags.</summary>
internal sealed record RunOptions(string FilePath, string? Input, string? InputFile, OutputFormat Format, TimeSpan? Timeout, IReadOnlyList<string>? Var, string? VarsFile, int? MaxParallel, int? StepCap, IReadOnlyList<string>? Inputs = null, bool Local = false, bool Async = false, bool NotifyCoordinator = false);
