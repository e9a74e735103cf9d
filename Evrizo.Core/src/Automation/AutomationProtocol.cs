using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrizo.Core.Automation;

/// <summary>
/// The contract between the host and a platform automation helper: the host writes one
/// <see cref="AutomationRequest"/> (or <see cref="AutomationInspectRequest"/>) as JSON on the helper's
/// stdin and reads one response from its stdout. Both sides reject a document of another
/// <see cref="SchemaVersion"/>.
/// </summary>
public static class AutomationProtocol
{
    public const int SchemaVersion = 2;

    /// <summary>camelCase names; enums as camelCase strings.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
