using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrizo.Core.Project;

/// <summary>Reads and writes a project's manifest file, JSON at the project root.</summary>
public sealed class ProjectManifestSerializer
{
    public const string FileName = "evrizo.project.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The manifest of the project at <paramref name="root"/>; null when it has none.
    /// Throws <see cref="JsonException"/> for a manifest that is not valid JSON.</summary>
    public async Task<ProjectManifest?> ReadAsync(string root, CancellationToken ct)
    {
        var path = Path.Combine(root, FileName);
        if (!File.Exists(path)) return null;
        return Parse(await File.ReadAllBytesAsync(path, ct));
    }

    /// <summary>A manifest from the bytes of its file.</summary>
    public static ProjectManifest? Parse(byte[] json) => JsonSerializer.Deserialize<ProjectManifest>(json, Json);

    public async Task WriteAsync(string root, ProjectManifest manifest, CancellationToken ct)
    {
        await using var stream = File.Create(Path.Combine(root, FileName));
        await JsonSerializer.SerializeAsync(stream, manifest, Json, ct);
    }
}
