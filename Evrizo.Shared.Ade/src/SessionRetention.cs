using System.Text.Json;

namespace Evrizo.Shared.Ade;

/// <summary>
/// How many days an idle session is kept before the host deletes it; 0 keeps sessions
/// indefinitely. The desktop saves it in the state root and the host reads it from there.
/// </summary>
public sealed record SessionRetention(int Days)
{
    private const string FileName = "session-retention.json";

    /// <summary>
    /// The day counts offered in settings; 0 stands for indefinitely.
    /// </summary>
    public static IEnumerable<int> Choices { get; } = [0, 7, 30, 90, 365];

    /// <summary>
    /// A missing, unreadable or damaged file, or a count below one, keeps sessions indefinitely, so
    /// a bad file never deletes anything.
    /// </summary>
    public static SessionRetention Load(string root)
    {
        try
        {
            var stored = JsonSerializer.Deserialize<SessionRetention>(File.ReadAllText(Path.Combine(root, FileName)));
            return stored is { Days: > 0 } ? stored : new SessionRetention(0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new SessionRetention(0);
        }
    }

    /// <summary>
    /// Writes a temporary file and moves it over the old one, so a reader never sees half a file.
    /// </summary>
    public void Save(string root)
    {
        var path = Path.Combine(root, FileName);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(this));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            File.Delete(temp);
        }
    }
}
