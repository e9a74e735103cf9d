using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evrizo.Shared.Ade;

// A model listing: its status and models, with optional effort levels, quota and display names.
public sealed record ModelListing(string Status, string[] Models)
{
    /// <summary>
    /// Each optional part is left out of the JSON when null, so a listing without effort levels,
    /// quota or display names serializes as status and models only.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string[]>? EffortLevels { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProviderQuota? Quota { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? DisplayNames { get; init; }
}
