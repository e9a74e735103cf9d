using System.Text.Json.Serialization;

namespace Evrizo.Secrets;

/// <summary>Source-generated JSON for a name-to-secret map.</summary>
[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class SecretMapJson : JsonSerializerContext;
