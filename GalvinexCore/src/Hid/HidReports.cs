/*
 * Builds the byte payloads for four report kinds: keyboard, relative mouse, absolute pointer and
 * consumer keys. Each builder clamps or masks its inputs to the field widths and writes multi-byte
 * values low byte first. LengthOf maps a report id to the length its builder produces.
 */
namespace Galvinex.Core.Hid;

/// <summary>
/// The reports we send. The same bytes whether they reach the device over USB
/// or across the air, so this part is shared by every peripheral.
/// </summary>
public static class HidReports
{
    /// <summary>Eight bytes: modifier, reserved, six keys.</summary>
    public const int KeyboardReportLength = 8;
    public const int MouseReportLength = 6;
    public const int AbsolutePointerReportLength = 5;
    public const int ConsumerReportLength = 1;

    /// <summary>
    /// Only the low three button bits are kept, and x and y are clamped to 0..32767. For example, x
    /// = 40000 becomes 0x7FFF and is written as FF 7F.
    /// </summary>
    public static byte[] AbsolutePointer(MouseButtons buttons, int x, int y) => new[] {
        (byte)((byte)buttons & 0x07),
        (byte)(Math.Clamp(x, 0, HidDescriptors.AbsoluteMax) & 0xFF), (byte)(Math.Clamp(x, 0, HidDescriptors.AbsoluteMax) >> 8),
        (byte)(Math.Clamp(y, 0, HidDescriptors.AbsoluteMax) & 0xFF), (byte)(Math.Clamp(y, 0, HidDescriptors.AbsoluteMax) >> 8),
    };

    public static byte[] Consumer(byte keys) => new[] { (byte)(keys & 0x0F) };

    public static byte[] Keyboard(KeyModifiers modifiers, params byte[] usages)
    {
        var report = new byte[KeyboardReportLength];
        report[0] = (byte)modifiers;
        // Byte 1 stays zero. Only the first six usages are copied, to offsets 2 to 7; any extra
        // usages are dropped, and unused slots stay zero.
        for (int i = 0; i < Math.Min(usages.Length, 6); i++) report[2 + i] = usages[i];
        return report;
    }

    public static byte[] KeyboardRelease() => new byte[KeyboardReportLength];

    /// <summary>
    /// dx and dy are clamped to ±32767 and written as 16-bit two's complement, so dx = -1 gives FF
    /// FF. The wheel is clamped to ±127 and stored as a signed byte.
    /// </summary>
    public static byte[] Mouse(MouseButtons buttons, int dx, int dy, int wheel) => new[] {
        (byte)buttons,
        (byte)(Math.Clamp(dx, -32767, 32767) & 0xFF), (byte)((Math.Clamp(dx, -32767, 32767) >> 8) & 0xFF),
        (byte)(Math.Clamp(dy, -32767, 32767) & 0xFF), (byte)((Math.Clamp(dy, -32767, 32767) >> 8) & 0xFF),
        unchecked((byte)(sbyte)Math.Clamp(wheel, -127, 127)),
    };

    /// <summary>
    /// An id outside the four known ones gives 0.
    /// </summary>
    public static int LengthOf(byte reportId) => reportId switch
    {
        HidPayload.Keyboard => KeyboardReportLength,
        HidPayload.Mouse => MouseReportLength,
        HidPayload.Absolute => AbsolutePointerReportLength,
        HidPayload.Consumer => ConsumerReportLength,
        _ => 0,
    };
}
