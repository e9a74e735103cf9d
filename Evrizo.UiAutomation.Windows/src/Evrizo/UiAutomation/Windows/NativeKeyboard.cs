using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Evrizo.UiAutomation.Windows;

/// <summary>
/// Keyboard input through <c>SendInput</c>. Text goes in as Unicode characters, so it does not
/// depend on the keyboard layout; single keys go in as virtual-key codes.
/// </summary>
internal static class NativeKeyboard
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const ushort VkReturn = 0x0D;
    private const ushort VkTab = 0x09;

    /// <summary>
    /// Types the text, pausing <paramref name="interKeyDelayMs"/> between characters. A newline is
    /// sent as Enter (a <c>\r</c> before it is dropped) and a tab as Tab, which text controls expect
    /// as keys rather than characters. The two halves of a surrogate pair go in without a pause.
    /// </summary>
    public static void TypeText(string text, int interKeyDelayMs, CancellationToken ct)
    {
        for (var i = 0; i < text.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var c = text[i];
            switch (c)
            {
                case '\r' when i + 1 < text.Length && text[i + 1] == '\n':
                    continue;
                case '\r' or '\n':
                    Send(Key(VkReturn, up: false), Key(VkReturn, up: true));
                    break;
                case '\t':
                    Send(Key(VkTab, up: false), Key(VkTab, up: true));
                    break;
                default:
                    Send(Unicode(c, up: false), Unicode(c, up: true));
                    break;
            }
            if (interKeyDelayMs > 0 && !char.IsHighSurrogate(c) && i + 1 < text.Length)
                ct.WaitHandle.WaitOne(interKeyDelayMs);
        }
    }

    public static void KeyDown(ushort vk) => Send(Key(vk, up: false));

    public static void KeyUp(ushort vk) => Send(Key(vk, up: true));

    private static Input Unicode(char c, bool up) =>
        new(new KeyboardInput { Scan = c, Flags = KeyEventUnicode | (up ? KeyEventKeyUp : 0) });

    private static Input Key(ushort vk, bool up) =>
        new(new KeyboardInput { VirtualKey = vk, Flags = (IsExtended(vk) ? KeyEventExtendedKey : 0) | (up ? KeyEventKeyUp : 0) });

    /// <summary>Page up/down, end, home, the arrows, insert, delete and the Windows keys sit on the extended keyboard.</summary>
    private static bool IsExtended(ushort vk) => vk is >= 0x21 and <= 0x28 or 0x2D or 0x2E or 0x5B or 0x5C;

    private static void Send(params Input[] inputs)
    {
        // SendInput returns how many events it inserted; fewer means input is blocked, e.g. by
        // UIPI when the target runs at a higher integrity level, or by a locked desktop.
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "keyboard input was blocked");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;

        public Input(KeyboardInput keyboard)
        {
            Type = InputKeyboard;
            Data = new InputUnion { Keyboard = keyboard };
        }
    }

    /// <summary>The mouse member is never sent; it gives the union the size SendInput checks.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);
}
