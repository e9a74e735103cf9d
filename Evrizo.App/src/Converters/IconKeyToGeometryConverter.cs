using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Evrizo.App.Converters;

/// <summary>
/// Maps a <see cref="Evrizo.Core.Node"/>'s free-form <c>IconKey</c> to a
/// renderable glyph <see cref="Geometry"/> (GoJS-style stroke glyph).
///
/// An unknown or missing key returns <c>null</c> — the caller's <c>PathIcon</c>
/// then renders nothing, which is an accepted fallback (IconKey is a
/// free-form presentation hint).
///
/// The map resolves one glyph per category key, plus exact glyphs for
/// subtype keys where the catalog carries them. The map is keyed on the
/// IconKeys the catalog JSONs themselves carry (an exact key match), so it
/// needs no code change when the catalog later assigns a per-node key.
/// </summary>
public sealed class IconKeyToGeometryConverter : IValueConverter
{
    /// <summary>
    /// Static fields initialize on first use. A malformed path string in Glyphs throws at that
    /// point, and the converter type then stays unusable for the rest of the process.
    /// </summary>
    public static readonly IconKeyToGeometryConverter Instance = new();

    /// <summary>
    /// Glyph registry, keyed on free-form catalog IconKey strings.
    ///
    /// - Category fallback: the IconKeys the catalog assigns to its
    ///   type-level definitions (one per category). A node of category X
    ///   shows X's glyph.
    /// - Override: when the catalog gives a node its own IconKey, that
    ///   key — if present here — overrides the category glyph for that node.
    ///
    /// Unknown or missing keys return null so PathIcon renders nothing.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Glyphs = new()
    {
        // Category fallback (the distinct IconKeys in the catalog JSONs).
        ["input"] = Geometry.Parse("M4 12 H14 M10 8 L14 12 L10 16 M20 5 V19"),                          // interface: arrow in to a port bar
        ["text"] = Geometry.Parse("M5 6 H19 M12 6 V18"),                                                // text: T
        ["output"] = Geometry.Parse("M3 12 Q12 5 21 12 Q12 19 3 12 Z M12 9 A3 3 0 1 0 12 15 A3 3 0 1 0 12 9 Z"), // interface: eye
        ["http"] = Geometry.Parse("M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M3 12 H21 M12 3 Q6.5 12 12 21 M12 3 Q17.5 12 12 21"), // network: globe
        ["shell"] = Geometry.Parse("M3 5 H21 V19 H3 Z M7 9 L10 12 L7 15 M12 15 H16"),                  // system: terminal prompt
        ["script"] = Geometry.Parse("M9 7 L4 12 L9 17 M15 7 L20 12 L15 17 M13 6 L11 18"),              // system: code brackets
        ["file-read"] = Geometry.Parse("M6 3 H14 L18 7 V21 H6 Z M14 3 V7 H18 M12 18 V11 M9 14 L12 11 L15 14"),      // files: page out, arrow up
        ["file-write"] = Geometry.Parse("M6 3 H14 L18 7 V21 H6 Z M14 3 V7 H18 M12 11 V18 M9 15 L12 18 L15 15"),     // files: page in, arrow down
        ["llm"] = Geometry.Parse("M4 6 H20 V15 H11 L7 19 V15 H4 Z M9 10.5 H15 M9 12.5 H13"),           // AI: chat bubble
        ["llm-custom"] = Geometry.Parse("M4 6 H20 V15 H11 L7 19 V15 H4 Z M8 10 H16 M8 13 H16 M11 8 V12 M14 11 V15"), // AI: chat bubble, plus
        ["if"] = Geometry.Parse("M12 4 V11 M12 11 Q12 15 7 15 H5 M5 15 L8 12 M5 15 L8 18 M12 11 Q12 15 17 15 H19 M19 15 L16 12 M19 15 L16 18"), // control: fork
        ["gate"] = Geometry.Parse("M3 15 H21 M16 12 L21 15 L16 18 M12 4 V15 M12 4 A1.5 1.5 0 1 0 12 7 A1.5 1.5 0 1 0 12 4"), // control: barrier + lock
        ["loop"] = Geometry.Parse("M6 12 A6 6 0 1 1 9 17.2 M6 12 L3 9 M6 12 L9 9"),                    // control: refresh cycle
        ["delay"] = Geometry.Parse("M7 4 H17 L12 12 L17 20 H7 L12 12 Z"),                              // control: hourglass
        ["merge"] = Geometry.Parse("M4 6 H10 Q14 6 14 12 H20 M4 18 H10 Q14 18 14 12 M17 9 L20 12 L17 15"),  // control: converge
        ["split"] = Geometry.Parse("M4 12 H10 Q14 12 14 6 H20 M14 12 H20 M10 12 Q14 12 14 18 H20 M17 3 L20 6 L17 9"), // control: fan out
        ["agent-cli"] = Geometry.Parse("M3 6 H21 V19 H3 Z M6 10 L9 12.5 L6 15 M11 15 H16 M12 3 V6 M10.5 3 H13.5"),   // agent: monitor, terminal
        ["agent-run"] = Geometry.Parse("M7 9 H17 V17 H7 Z M10 12 V14 M14 12 V14 M12 5 V9 M12 3.2 A1.4 1.4 0 1 0 12 5.9 A1.4 1.4 0 1 0 12 3.2 M5 11 Q2.5 13 5 15 M19 11 Q21.5 13 19 15"), // agent: robot
        ["git"] = Geometry.Parse("M7 8 V16 M7 4 A2 2 0 1 0 7 8 A2 2 0 1 0 7 4 M7 16 A2 2 0 1 0 7 20 A2 2 0 1 0 7 16 M17 4 A2 2 0 1 0 17 8 A2 2 0 1 0 17 4 M7 12 Q17 12 17 8"),                                                        // git: commits, branch
        ["container"] = Geometry.Parse("M5 8 L12 4 L19 8 L12 12 Z M5 8 V16 L12 20 L19 16 V8 M12 12 V20"),                                                                                       // container: box
        ["subflow"] = Geometry.Parse("M4 5 H11 V10 H4 Z M13 14 H20 V19 H13 Z M11 7.5 H13 V14"),                                                                                                 // flow: nested flows

        // Git worktree / container subtyping: each GIT_WORKTREE_* and
        // CONTAINER_* node subtype carries its own definition IconKey
        // (Evrizo.Nodes.Definitions.Script.Git / .Container), so the
        // per-node catalog-key override resolves an exact glyph per subtype.
        ["git-remote"] = Geometry.Parse("M7 10 A2.5 2.5 0 0 1 7 5 A3.5 3.5 0 0 1 14 5 A2.5 2.5 0 0 1 14 10 Z M9 14 V20 M9 14 A1.3 1.3 0 1 0 9 11.4 A1.3 1.3 0 1 0 9 14 M9 17 Q9 20 14 20 A1.3 1.3 0 1 0 14 17.2"), // git remote-op (cloud + commit)
        ["container-service-start"] = Geometry.Parse("M5 8 L12 4 L19 8 L12 12 Z M5 8 V16 L12 20 L19 16 V8 M12 12 V20 M10 14 L15 16.5 L10 19 Z"), // container: box + play
        ["container-service-stop"] = Geometry.Parse("M5 8 L12 4 L19 8 L12 12 Z M5 8 V16 L12 20 L19 16 V8 M12 12 V20 M10 14 H15 V19 H10 Z"),     // container: box + stop
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null and non-string values get the same result as an unknown key: null, so PathIcon
        // renders nothing and the binding does not fail.
        if (value is not string key)
            return null;

        // The lookup is exact and case-sensitive through the default string comparer, so "Git" or
        // "git " find no glyph. This converter sees only the one key it is given. A per-node key
        // missing from the map returns null and never falls back to the category glyph here, so
        // the binding must pass whichever key should win.
        return Glyphs.TryGetValue(key, out var geometry) ? geometry : null;
    }

    /// <summary>
    /// Conversion is one-way. A TwoWay binding would throw NotSupportedException on write-back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
