/*
 * Extension methods on IHidPeripheral. Each one builds a report with HidReports and passes it to
 * Send under the matching HidPayload id. It returns whatever Send returns, so false means the
 * report was not taken.
 */
namespace Galvinex.Core.Hid;

/// <summary>
/// Sending reports to the phone, whichever way that happens to be working.
/// </summary>
public static class HidPeripheralSending
{
    public static bool SendKeyboard(this IHidPeripheral peripheral, KeyModifiers modifiers, byte[] usages)
        => peripheral.Send(HidPayload.Keyboard, HidReports.Keyboard(modifiers, usages));

    public static bool SendMouse(this IHidPeripheral peripheral,
        MouseButtons buttons, int dx, int dy, int wheel)
        => peripheral.Send(HidPayload.Mouse, HidReports.Mouse(buttons, dx, dy, wheel));

    public static bool SendAbsolutePointer(this IHidPeripheral peripheral, MouseButtons buttons, int x, int y)
        => peripheral.Send(HidPayload.Absolute, HidReports.AbsolutePointer(buttons, x, y));

    public static bool SendConsumer(this IHidPeripheral peripheral, byte keys)
        => peripheral.Send(HidPayload.Consumer, HidReports.Consumer(keys));
}
