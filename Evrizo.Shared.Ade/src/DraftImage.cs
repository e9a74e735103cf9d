using SkiaSharp;

namespace Evrizo.Shared.Ade;

/// <summary>Makes a picked PNG or JPEG image small enough to attach to a prompt.</summary>
public static class DraftImage
{
    /// <summary>
    /// The most pixels the desktop decodes for an attachment preview.
    /// </summary>
    private const long MaxPixels = 32_000_000;

    /// <summary>
    /// Images larger than this are refused before decoding, so a small file claiming huge
    /// dimensions cannot exhaust memory.
    /// </summary>
    private const long MaxSourcePixels = 16 * MaxPixels;

    /// <summary>
    /// An image within the attachment byte limit and the preview pixel limit is returned as it is.
    /// A larger one is scaled down, keeping its aspect ratio, and encoded again in its own format,
    /// shrinking further until it fits the byte limit. Data that does not decode as the given type,
    /// or is too large to decode, is refused with an ArgumentException.
    /// </summary>
    public static byte[] Prepare(byte[] data, string mime)
    {
        var format = mime switch
        {
            "image/png" => SKEncodedImageFormat.Png,
            "image/jpeg" => SKEncodedImageFormat.Jpeg,
            _ => throw new ArgumentException(AdeText.Get("ImageCannotBePrepared")),
        };
        using var codec = SKCodec.Create(new SKMemoryStream(data));
        if (codec is null || codec.EncodedFormat != format)
            throw new ArgumentException(AdeText.Get("ImageCannotBePrepared"));
        var info = codec.Info;
        long pixels = (long)info.Width * info.Height;
        if (data.Length <= AttachmentRules.MaxBytes && pixels <= MaxPixels)
            return data;
        if (pixels > MaxSourcePixels)
            throw new ArgumentException(AdeText.Get("ImageCannotBePrepared"));
        using var source = SKBitmap.Decode(codec)
            ?? throw new ArgumentException(AdeText.Get("ImageCannotBePrepared"));
        var scale = Math.Min(1.0, Math.Sqrt((double)MaxPixels / pixels));
        while (true)
        {
            var size = new SKImageInfo(
                Math.Max(1, (int)(info.Width * scale)), Math.Max(1, (int)(info.Height * scale)));
            using var scaled = source.Resize(size, new SKSamplingOptions(SKCubicResampler.Mitchell))
                ?? throw new ArgumentException(AdeText.Get("ImageCannotBePrepared"));
            using var encoded = scaled.Encode(format, 90);
            if (encoded.Size <= AttachmentRules.MaxBytes)
                return encoded.ToArray();
            // Each further pass keeps about half the pixels of the one before.
            scale *= 0.7;
        }
    }
}
