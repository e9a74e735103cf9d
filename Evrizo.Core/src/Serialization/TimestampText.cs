using System.Globalization;

namespace Evrizo.Core.Serialization;

/// <summary>
/// The text form of flow timestamps: ISO 8601 with its offset, fractional seconds only when
/// present, so that a written value reads back to the same instant and offset.
/// </summary>
internal static class TimestampText
{
    private const string Written = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz";

    /// <summary>
    /// Accepted on read: the written form, 'Z' or no offset (read as UTC), and a bare date.
    /// </summary>
    private static readonly string[] Accepted =
    [
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
        "yyyy-MM-dd'T'HH:mmK",
        "yyyy-MM-dd",
    ];

    public static string Format(DateTimeOffset value) => value.ToString(Written, CultureInfo.InvariantCulture);

    public static bool TryParse(string text, out DateTimeOffset value) =>
        DateTimeOffset.TryParseExact(
            text.Trim(), Accepted, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out value);
}
