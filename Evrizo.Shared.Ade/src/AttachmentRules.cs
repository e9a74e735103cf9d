namespace Evrizo.Shared.Ade;

/// <summary>Pure upload validation shared by the host and browser.</summary>
public static class AttachmentRules {
  /// <summary>
  /// Counts files already accepted; Fits rejects the next one once sixteen are held.
  /// </summary>
  public const int MaxFiles = 16;
  /// <summary>
  /// Batch total in bytes, 8 * 1024 * 1024 = 8,388,608.
  /// </summary>
  public const int MaxBytes = 8 * 1024 * 1024;

  /// <summary>MIME type for a supported attachment extension.</summary>
  public static string? MimeFor(string name) =>
    Path.GetExtension(name).ToLowerInvariant() switch {
      ".png" => "image/png",
      ".jpg" or ".jpeg" => "image/jpeg",
      ".wav" => "audio/wav",
      ".mp3" => "audio/mpeg",
      ".pdf" => "application/pdf",
      _ => null
    };

  /// <summary>Whether the next file fits every atomic batch limit.</summary>
  public static bool Fits(int count, long total, long length) =>
    count < MaxFiles && length > 0 && length <= MaxBytes - total;
}
