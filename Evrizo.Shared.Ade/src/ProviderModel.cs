using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Evrizo.Shared.Ade;

// A provider's model: its id, markers, context size, effort levels and display name.
public sealed record ProviderModel(
    string Id,
    bool Marked = false,
    bool Manual = false,
    bool Missing = false,
    int? Context = null)
{
    public string[] EffortLevels { get; init; } = [];

    /// <summary>
    /// Returns the requested level only when this model lists it exactly; null, or any level not
    /// listed, yields null, so an empty list rejects every request.
    /// </summary>
    public string? ResolveEffort(string? requested) =>
        requested is not null && EffortLevels.Contains(requested) ? requested : null;

    public string? DisplayName { get; init; }

    /// <summary>
    /// Derived from DisplayName or Id, so it is not serialized; falls back to Id when no display
    /// name is set.
    /// </summary>
    [JsonIgnore]
    public string Label => DisplayName ?? Id;
}
