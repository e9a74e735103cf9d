namespace Evrizo.Shared.Ade;

/// <summary>Rejects unsupported files and oversized batches early.</summary>
public static class AttachmentFormats {
  /// <summary>
  /// Aliases of AttachmentRules limits so host and browser share one source of truth.
  /// </summary>
  public const int MaxFiles = AttachmentRules.MaxFiles;
  public const int MaxBytes = AttachmentRules.MaxBytes;

  /// <summary>MIME type for a supported file name.</summary>
  public static string MimeFor(string name) => AttachmentRules.MimeFor(name)
    ?? throw new ArgumentException(AdeText.Format("UnsupportedFile", name));

  /// <summary>Complete sixteen-file and eight-mebibyte selection limit.</summary>
  public static void Check(int count, long total, long length) {
    // Rejects empty files too, and MaxBytes - total avoids overflow: total 8,000,000 leaves room
    // for 388,608 bytes.
    if (!AttachmentRules.Fits(count, total, length))
      throw new ArgumentException(AdeText.Get("AttachmentLimits"));
  }
}
