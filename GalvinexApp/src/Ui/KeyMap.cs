/*
 * Maps each physical key of a Mac keyboard to its USB HID keyboard usage (usage page 7). Escape and
 * Home are the picture's own keys and carry no usage; a key the phone's keyboard report cannot carry
 * gives None.
 */
using System.Collections.Generic;
using Avalonia.Input;
using Galvinex.Core.Input;

namespace Galvinex.App.Ui;

/// <summary>The window's keys, as the phone's keyboard knows them.</summary>
internal static class KeyMap
{
    private static readonly Dictionary<PhysicalKey, byte> Usages = Build();

    /// <summary>The key's kind; for a Key, <paramref name="usage"/> is its HID usage, otherwise 0.</summary>
    public static KeyKind Lookup(PhysicalKey key, out byte usage)
    {
        usage = 0;
        if (key == PhysicalKey.Escape) return KeyKind.Escape;
        if (key == PhysicalKey.Home) return KeyKind.Home;
        return Usages.TryGetValue(key, out usage) ? KeyKind.Key : KeyKind.None;
    }

    private static Dictionary<PhysicalKey, byte> Build()
    {
        var map = new Dictionary<PhysicalKey, byte>();
        // Letters A..Z are usages 4..29, in the same order as the enum.
        for (int i = 0; i < 26; i++) map[PhysicalKey.A + i] = (byte)(4 + i);
        // Digits 1..9 are 30..38 and 0 is 39.
        for (int i = 1; i <= 9; i++) map[PhysicalKey.Digit1 + (i - 1)] = (byte)(29 + i);
        map[PhysicalKey.Digit0] = 39;
        // F1..F12 are 58..69.
        for (int i = 0; i < 12; i++) map[PhysicalKey.F1 + i] = (byte)(58 + i);
        // Keypad 1..9 are 89..97 and 0 is 98.
        for (int i = 1; i <= 9; i++) map[PhysicalKey.NumPad1 + (i - 1)] = (byte)(88 + i);
        map[PhysicalKey.NumPad0] = 98;

        map[PhysicalKey.Enter] = 40;
        map[PhysicalKey.Backspace] = 42;
        map[PhysicalKey.Tab] = 43;
        map[PhysicalKey.Space] = 44;
        map[PhysicalKey.Minus] = 45;
        map[PhysicalKey.Equal] = 46;
        map[PhysicalKey.BracketLeft] = 47;
        map[PhysicalKey.BracketRight] = 48;
        map[PhysicalKey.Backslash] = 49;
        map[PhysicalKey.Semicolon] = 51;
        map[PhysicalKey.Quote] = 52;
        map[PhysicalKey.Backquote] = 53;
        map[PhysicalKey.Comma] = 54;
        map[PhysicalKey.Period] = 55;
        map[PhysicalKey.Slash] = 56;
        map[PhysicalKey.CapsLock] = 57;
        map[PhysicalKey.Insert] = 73;
        map[PhysicalKey.PageUp] = 75;
        map[PhysicalKey.Delete] = 76;
        map[PhysicalKey.End] = 77;
        map[PhysicalKey.PageDown] = 78;
        map[PhysicalKey.ArrowRight] = 79;
        map[PhysicalKey.ArrowLeft] = 80;
        map[PhysicalKey.ArrowDown] = 81;
        map[PhysicalKey.ArrowUp] = 82;
        map[PhysicalKey.NumLock] = 83;
        map[PhysicalKey.NumPadDivide] = 84;
        map[PhysicalKey.NumPadMultiply] = 85;
        map[PhysicalKey.NumPadSubtract] = 86;
        map[PhysicalKey.NumPadAdd] = 87;
        map[PhysicalKey.NumPadEnter] = 88;
        map[PhysicalKey.NumPadDecimal] = 99;
        // The ISO key left of Z (§ or < on a Mac).
        map[PhysicalKey.IntlBackslash] = 100;

        // The eight modifiers, 224..231, in the bit order of the report's modifier byte.
        map[PhysicalKey.ControlLeft] = 224;
        map[PhysicalKey.ShiftLeft] = 225;
        map[PhysicalKey.AltLeft] = 226;
        map[PhysicalKey.MetaLeft] = 227;
        map[PhysicalKey.ControlRight] = 228;
        map[PhysicalKey.ShiftRight] = 229;
        map[PhysicalKey.AltRight] = 230;
        map[PhysicalKey.MetaRight] = 231;
        return map;
    }
}
