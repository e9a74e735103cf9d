namespace Evrizo.Nodes.Diagnostics;

/// <summary>
/// Deep-probe result.
/// </summary>
public sealed record DoctorCheck(
    string Category, string Subject, string? NodeId, DoctorStatus Status, string Detail);

/// <summary>
/// Options controlling the doctor run.
/// </summary>
public sealed record DoctorOptions(bool Deep, int TimeoutMilliseconds);
