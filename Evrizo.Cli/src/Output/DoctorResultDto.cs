namespace Evrizo.Cli.Output;

/// <summary>The <c>doctor</c> command's JSON result.</summary>
internal sealed record DoctorResultDto(bool Ok, IReadOnlyList<DoctorCheckDto> Checks);

/// <summary>One check; <paramref name="Status"/> is "ok", "warning" or "failed".</summary>
internal sealed record DoctorCheckDto(string Category, string Subject, string? NodeId, string Status, string Detail);
