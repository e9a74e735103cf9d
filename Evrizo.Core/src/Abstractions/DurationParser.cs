using System.Globalization;

namespace Evrizo.Core.Abstractions;

/// <summary>
/// Reads durations written as numbers with units: <c>ms</c>, <c>s</c>, <c>m</c>, <c>h</c>,
/// <c>d</c>, optionally combined and with decimals, e.g. <c>500ms</c>, <c>1.5s</c>,
/// <c>1m30s</c>. Blank text, a number without a unit and negative values are rejected.
/// </summary>
public static class DurationParser
{
    public static bool TryParse(string? text, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var span = text.AsSpan().Trim();
        var total = 0.0;
        while (span.Length > 0)
        {
            var digits = 0;
            while (digits < span.Length && (char.IsAsciiDigit(span[digits]) || span[digits] == '.')) digits++;
            if (digits == 0
                || !double.TryParse(span[..digits], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
                return false;
            span = span[digits..];
            var letters = 0;
            while (letters < span.Length && char.IsAsciiLetter(span[letters])) letters++;
            var factor = span[..letters].ToString().ToLowerInvariant() switch
            {
                "ms" => 1.0,
                "s" => 1000.0,
                "m" => 60_000.0,
                "h" => 3_600_000.0,
                "d" => 86_400_000.0,
                _ => double.NaN,
            };
            if (double.IsNaN(factor)) return false;
            total += number * factor;
            span = span[letters..].TrimStart();
        }
        if (total > TimeSpan.MaxValue.TotalMilliseconds) return false;
        duration = TimeSpan.FromMilliseconds(total);
        return true;
    }
}
