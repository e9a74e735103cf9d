using Evrizo.Core.Automation;
using FlaUI.Core.WindowsAPI;

namespace Evrizo.UiAutomation.Windows;

/// <summary>Maps the script's key tokens (<see cref="AutomationKeys"/>) to Win32 virtual-key codes.</summary>
internal static class KeyChordMap
{
    private static readonly Dictionary<string, ushort> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl"] = 0x11, ["alt"] = 0x12, ["shift"] = 0x10, ["win"] = 0x5B,
        ["enter"] = 0x0D, ["tab"] = 0x09, ["esc"] = 0x1B, ["space"] = 0x20, ["backspace"] = 0x08,
        ["delete"] = 0x2E, ["insert"] = 0x2D, ["home"] = 0x24, ["end"] = 0x23,
        ["pageup"] = 0x21, ["pagedown"] = 0x22,
        ["left"] = 0x25, ["up"] = 0x26, ["right"] = 0x27, ["down"] = 0x28,
        ["f1"] = 0x70, ["f2"] = 0x71, ["f3"] = 0x72, ["f4"] = 0x73, ["f5"] = 0x74, ["f6"] = 0x75,
        ["f7"] = 0x76, ["f8"] = 0x77, ["f9"] = 0x78, ["f10"] = 0x79, ["f11"] = 0x7A, ["f12"] = 0x7B,
    };

    /// <summary>The virtual-key code of one token; letters and digits are their upper-case character codes.</summary>
    public static ushort ToVirtualKey(string token)
    {
        var t = token.Trim();
        if (Named.TryGetValue(t, out var vk)) return vk;
        if (t.Length == 1 && char.IsAsciiLetterOrDigit(t[0])) return char.ToUpperInvariant(t[0]);
        throw new AutomationFailure($"unknown key '{token}'");
    }

    /// <summary>The chord's modifiers, then its key, for pressing together.</summary>
    public static VirtualKeyShort[] ToVirtualKeys(KeyChord chord) =>
        chord.Modifiers.Append(chord.Key).Select(k => (VirtualKeyShort)ToVirtualKey(k)).ToArray();
}
