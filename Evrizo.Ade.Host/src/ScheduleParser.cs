using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evrizo.Ade.Host;

/// <summary>
/// Parses an automation schedule and computes the next occurrence. A schedule is either
/// an interval (<c>every 5m</c> / <c>5m</c> / <c>1h</c> / <c>30s</c> / <c>1d</c>) or a
/// standard 5-field cron expression (<c>minute hour day-of-month month day-of-week</c>),
/// all evaluated in UTC. Invalid input is reported through an error message rather than
/// silently never firing.
/// </summary>
public static partial class ScheduleParser
{
    /// <summary>
    /// Computes the next occurrence strictly after <paramref name="fromUtc"/>.
    /// Returns false with <paramref name="error"/> set when the spec is invalid or
    /// the cron expression has no occurrence within roughly a year.
    /// </summary>
    public static bool TryComputeNext(string spec, DateTimeOffset fromUtc, out DateTimeOffset nextUtc, out string? error)
    {
        nextUtc = default;
        error = null;

        var trimmed = (spec ?? "").Trim();
        if (trimmed.Length == 0)
        {
            error = "Schedule cannot be empty.";
            return false;
        }

        if (TryParseInterval(trimmed, out var interval))
        {
            // Very short intervals are rejected; for example "2s" parses but fails here, while
            // "5s" is accepted.
            if (interval < TimeSpan.FromSeconds(5))
            {
                error = "Minimum timer interval is 5s.";
                return false;
            }
            // Intervals count from the given time, not from a whole minute; from 10:00:07, "5m"
            // gives 10:05:07.
            nextUtc = fromUtc.ToUniversalTime() + interval;
            return true;
        }

        return TryComputeNextCron(trimmed, fromUtc.ToUniversalTime(), out nextUtc, out error);
    }

    /// <summary>
    /// Recognizes an interval schedule: plain <c>5m</c> or <c>every 5m</c> forms, using
    /// second/minute/hour/day units. Returns the parsed span, or false when the spec
    /// is not an interval form (cron expressions return false here too).
    /// </summary>
    public static bool TryParseInterval(string spec, out TimeSpan interval)
    {
        interval = default;
        var s = spec.Trim();

        if (s.StartsWith("every ", StringComparison.OrdinalIgnoreCase))
            s = s[6..].Trim();

        var match = IntervalRegex().Match(s);
        if (!match.Success) return false;
        // Fractions are allowed, so "1.5h" is 90 minutes; zero is rejected as not an interval.
        if (!double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            return false;

        var unit = match.Groups[2].Value.ToLowerInvariant();
        interval = unit switch
        {
            "s" or "sec" or "secs" => TimeSpan.FromSeconds(amount),
            "m" or "min" or "mins" => TimeSpan.FromMinutes(amount),
            "h" or "hr" or "hrs" => TimeSpan.FromHours(amount),
            "d" or "day" or "days" => TimeSpan.FromDays(amount),
            _ => default
        };
        return interval > TimeSpan.Zero;
    }

    private static bool TryComputeNextCron(string spec, DateTimeOffset fromUtc, out DateTimeOffset nextUtc, out string? error)
    {
        nextUtc = default;
        error = null;

        // Fields are split on spaces only, so a tab-separated cron fails the field count.
        var fields = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length != 5)
        {
            error = "Use an interval (e.g. 5m, 1h) or a 5-field cron expression (e.g. 0 9 * * 1-5).";
            return false;
        }

        // Day of week accepts 7 so both cron spellings of Sunday pass before being folded to 0.
        if (!TryParseField(fields[0], 0, 59, out var minutes, out error) ||
            !TryParseField(fields[1], 0, 23, out var hours, out error) ||
            !TryParseField(fields[2], 1, 31, out var daysOfMonth, out error) ||
            !TryParseField(fields[3], 1, 12, out var months, out error) ||
            !TryParseField(fields[4], 0, 7, out var weekSet, out error))
        {
            return false;
        }
        // 0 and 7 are both Sunday in cron.
        var daysOfWeek = new HashSet<int>(weekSet.Select(d => d == 7 ? 0 : d));

        // Walk forward from the next whole minute, bounded to about a year
        // so an impossible expression (e.g. Feb 30) cannot spin forever.
        var cursor = new DateTimeOffset(fromUtc.Year, fromUtc.Month, fromUtc.Day,
            fromUtc.Hour, fromUtc.Minute, 0, TimeSpan.Zero).AddMinutes(1);
        // 366 days covers a leap year, so a yearly rule such as "0 0 29 2 *" may fail when the
        // next 29 February is more than a year away.
        var limit = cursor.AddDays(366);

        while (cursor <= limit)
        {
            if (!months.Contains(cursor.Month))
            {
                // A skipped month jumps to its first day at midnight, so whole months are passed
                // in one step.
                cursor = new DateTimeOffset(cursor.Year, cursor.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1);
                continue;
            }
            // Unlike standard cron, day of month and day of week must both match; "0 9 13 * 5"
            // fires only on a Friday the 13th.
            if (!daysOfMonth.Contains(cursor.Day) || !daysOfWeek.Contains((int)cursor.DayOfWeek))
            {
                cursor = new DateTimeOffset(cursor.Year, cursor.Month, cursor.Day, 0, 0, 0, TimeSpan.Zero).AddDays(1);
                continue;
            }
            if (!hours.Contains(cursor.Hour))
            {
                // The hour is truncated before adding one, so the next check starts at minute zero
                // of the following hour.
                cursor = new DateTimeOffset(cursor.Year, cursor.Month, cursor.Day, cursor.Hour, 0, 0, TimeSpan.Zero).AddHours(1);
                continue;
            }
            if (!minutes.Contains(cursor.Minute))
            {
                cursor = cursor.AddMinutes(1);
                continue;
            }

            nextUtc = cursor;
            return true;
        }

        error = "Cron expression does not fire within a year.";
        return false;
    }

    private static bool TryParseField(string field, int min, int max, out HashSet<int> values, out string? error)
    {
        values = [];
        error = null;

        foreach (var part in field.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var stepParts = part.Split('/');
            if (stepParts.Length > 2)
            {
                error = "Invalid cron field '" + field + "'.";
                return false;
            }
            int step = 1;
            if (stepParts.Length == 2)
            {
                if (!int.TryParse(stepParts[1], out step) || step <= 0)
                {
                    error = "Invalid cron step in '" + field + "'.";
                    return false;
                }
            }

            var range = stepParts[0];
            int from, to;
            if (range == "*")
            {
                from = min;
                to = max;
            }
            else if (range.Contains('-'))
            {
                var bounds = range.Split('-');
                if (bounds.Length != 2 ||
                    !int.TryParse(bounds[0], out from) || !int.TryParse(bounds[1], out to))
                {
                    error = "Invalid cron range '" + range + "'.";
                    return false;
                }
            }
            else if (int.TryParse(range, out var single))
            {
                from = single;
                // A single value with a step runs to the field maximum, so "5/20" in minutes gives
                // 5, 25, 45.
                to = stepParts.Length == 2 ? max : single;
            }
            else
            {
                error = "Invalid cron token '" + range + "'.";
                return false;
            }

            // Reversed ranges such as "5-1" are rejected rather than wrapped.
            if (from < min || to > max || from > to)
            {
                error = "Cron value out of bounds in '" + field + "'.";
                return false;
            }

            for (var v = from; v <= to; v += step) values.Add(v);
        }

        if (values.Count == 0)
        {
            error = "Empty cron field '" + field + "'.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Glob match against a root-relative POSIX path. <c>**</c> spans directories,
    /// <c>*</c> matches within one segment.
    /// </summary>
    public static bool MatchesGlob(string relativePath, string pattern)
    {
        // An empty or blank pattern matches every path.
        if (string.IsNullOrWhiteSpace(pattern)) return true;

        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        var glob = pattern.Replace('\\', '/').TrimStart('/');

        // Escape special characters first, then translate the escaped glob tokens.
        var regex = "^" + Regex.Escape(glob)
            .Replace("\\*\\*/", "(?:.*/)?")
            .Replace("\\*\\*", ".*")
            .Replace("\\*", "[^/]*")
            .Replace("\\?", "[^/]") + "$";

        // Case is ignored only on Windows, in line with its file system.
        var options = OperatingSystem.IsWindows()
            ? RegexOptions.IgnoreCase
            : RegexOptions.None;
        return Regex.IsMatch(normalized, regex, options);
    }

    [GeneratedRegex(@"^(\d+(?:\.\d+)?)\s*(s|sec|secs|m|min|mins|h|hr|hrs|d|day|days)$", RegexOptions.IgnoreCase)]
    private static partial Regex IntervalRegex();
}
