/*
 * Names the report IDs under which HID reports are sent and received: keyboard, relative mouse,
 * absolute pointer and consumer controls. Each is the ID its report map declares in
 * HidDescriptors, so a report sent under one of them is the one that descriptor describes.
 */
namespace Galvinex.Core.Hid;

/// <summary>The report ID of each kind of HID report, as the report map declares it.</summary>
public static class HidPayload
{
    /// <summary>The keyboard report (ID 1).</summary>
    public const byte Keyboard = HidDescriptors.KeyboardReportId;
    /// <summary>The relative mouse report (ID 2).</summary>
    public const byte Mouse = HidDescriptors.MouseReportId;
    /// <summary>The absolute pointer report (ID 3).</summary>
    public const byte Absolute = HidDescriptors.AbsolutePointerReportId;
    /// <summary>The consumer controls report (ID 4).</summary>
    public const byte Consumer = HidDescriptors.ConsumerReportId;
}
