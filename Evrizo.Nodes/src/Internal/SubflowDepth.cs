using System.Globalization;

namespace Evrizo.Nodes.Internal;

/// <summary>
/// Nested-run recursion guard, shared by the flow and container nodes. Each level of
/// nesting increments a counter in the child's environment; when a level would exceed
/// the cap, the node fails before spawning rather than recursing forever.
/// </summary>
/// <remarks>
/// Besides its own counter and cap, each side also propagates the OTHER kind's counter and cap when
/// ambient. Without that, a <c>container → flow → container → flow…</c> chain resets each kind's depth
/// to 1 at every boundary and walks forever, each layer spending a whole runtime engine.
/// </remarks>
internal static class SubflowDepth
{
    /// <summary>
    /// <paramref name="ownKind"/> is <c>"flow"</c> or <c>"container"</c>. <paramref name="propagated"/>
    /// is the environment overlay to apply to the child — this kind's counter/cap always; the other
    /// kind's counter/cap too when ambient.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="ownKind"/> is neither "flow" nor "container" — a caller bug, not an input error.</exception>
    public static bool TryEnter(
        string ownKind,
        int maxDepthParam,
        Func<string, string?> ambientEnv,
        out IReadOnlyDictionary<string, string> propagated,
        out string error)
    {
        if (ownKind is not ("flow" or "container"))
            throw new ArgumentException($"ownKind must be 'flow' or 'container', got '{ownKind}'.", nameof(ownKind));

        propagated = new Dictionary<string, string>();
        error = "";

        var otherKind = ownKind == "flow" ? "container" : "flow";
        var ownDepthVar = $"EVRIZO_{ownKind.ToUpperInvariant()}_DEPTH";
        var ownMaxDepthVar = $"EVRIZO_{ownKind.ToUpperInvariant()}_MAX_DEPTH";
        var otherDepthVar = $"EVRIZO_{otherKind.ToUpperInvariant()}_DEPTH";
        var otherMaxDepthVar = $"EVRIZO_{otherKind.ToUpperInvariant()}_MAX_DEPTH";

        if (!TryReadDepth(ambientEnv, ownDepthVar, out var ownCurrent, out error))
            return false;
        // A cap of zero is allowed and makes the check below fail immediately.
        if (!TryReadOptionalDepth(ambientEnv, ownMaxDepthVar, out var ownAmbientMax, out error))
            return false;
        if (!TryReadDepth(ambientEnv, otherDepthVar, out var otherCurrent, out error))
            return false;
        if (!TryReadOptionalDepth(ambientEnv, otherMaxDepthVar, out var otherAmbientMax, out error))
            return false;

        // A mixed-kind chain is bounded by whichever kind is more deeply nested — not the sum — so it
        // doesn't weaken the effective cap: the deepest either kind has already reached is the right base.
        var deepest = Math.Max(ownCurrent, otherCurrent);
        // Clamp rather than override — otherwise a nested level (which always receives the ambient cap)
        // could raise the limit above what the outermost caller asked for.
        var maxDepth = ownAmbientMax is { } a ? Math.Min(maxDepthParam, a) : maxDepthParam;

        // ">=" means a cap of N allows depths 0 through N-1 to spawn a child; the child receives
        // depth+1.
        if (deepest >= maxDepth)
        {
            error =
                $"{ownKind} depth {deepest} reached the cap of {maxDepth} " +
                $"(raise maxDepth on the outermost {ownKind} or break the nesting)";
            return false;
        }

        var entries = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ownDepthVar] = (ownCurrent + 1).ToString(CultureInfo.InvariantCulture),
            [ownMaxDepthVar] = maxDepth.ToString(CultureInfo.InvariantCulture),
        };
        // Propagate the other kind's counter and cap only when already ambient — otherwise this node
        // would introduce a limit the ambient environment never asked for.
        if (!string.IsNullOrWhiteSpace(ambientEnv(otherDepthVar)))
            entries[otherDepthVar] = otherCurrent.ToString(CultureInfo.InvariantCulture);
        // No min/max clamp here, unlike this kind's own cap above (which this node may
        // tighten) — this only propagates a value already ambient, never revised upward.
        if (otherAmbientMax is { } o)
            entries[otherMaxDepthVar] = o.ToString(CultureInfo.InvariantCulture);

        propagated = entries;
        return true;
    }

    private static bool TryReadDepth(Func<string, string?> env, string name, out int depth, out string error)
    {
        depth = 0;
        error = "";
        var raw = (env(name) ?? "").Trim();
        if (raw.Length == 0) return true; // unset starts at zero
        // Accepts a leading sign and surrounding whitespace; a negative value or a value outside
        // int range is an error.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out depth) || depth < 0)
        {
            error = $"ambient {name} is not a non-negative integer: '{raw}'";
            return false;
        }
        return true;
    }

    /// <summary>Like <see cref="TryReadDepth"/> but for a cap that may be unset — null rather than zero.</summary>
    private static bool TryReadOptionalDepth(Func<string, string?> env, string name, out int? value, out string error)
    {
        value = null;
        error = "";
        var raw = (env(name) ?? "").Trim();
        if (raw.Length == 0) return true;
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 0)
        {
            error = $"ambient {name} is not a non-negative integer: '{raw}'";
            return false;
        }
        value = n;
        return true;
    }
}
