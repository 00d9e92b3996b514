/*
 * Holds the fixed values a Bluetooth Low Energy peripheral needs to present itself as a
 * HID-over-GATT keyboard and pointer. These are 16-bit service and characteristic numbers, report
 * IDs, characteristic values and a report map in two halves. ExtendedReportMapValue joins the
 * halves into one map, with report IDs 1 and 2 first and 3 and 4 after them. Full and Short turn a
 * 16-bit number into its two string forms: Full(0x1812) gives
 * "00001812-0000-1000-8000-00805F9B34FB" on the Bluetooth base UUID, and Short(0x2A4D) gives
 * "2A4D".
 */
namespace Galvinex.Core.Hid;

/// <summary>
/// The numbers and descriptors of the HID-over-GATT device: services, characteristics, report IDs and the
/// report map.
/// </summary>
public static class HidDescriptors
{
    /// <summary>The HID service and its characteristics (assigned numbers).</summary>
    public const ushort HidService = 0x1812, HidInformation = 0x2A4A, ReportMap = 0x2A4B,
        HidControlPoint = 0x2A4C, Report = 0x2A4D, ProtocolMode = 0x2A4E, ReportReference = 0x2908;
    /// <summary>The battery service and its level.</summary>
    public const ushort BatteryService = 0x180F, BatteryLevel = 0x2A19;
    /// <summary>The device information service, with the manufacturer name and the PnP ID.</summary>
    public const ushort DeviceInformationService = 0x180A, ManufacturerName = 0x2A29, PnpId = 0x2A50;

    /// <summary>
    /// The Generic Attribute service and its Service Changed characteristic, by their assigned
    /// numbers.
    /// </summary>
    public const ushort GenericAttributeService = 0x1801, ServiceChanged = 0x2A05;

    /// <summary>Report ID 1: the eight modifiers, a reserved byte and six key usages; the LEDs as output.</summary>
    public const byte KeyboardReportId = 1;

    /// <summary>Report ID 2: relative buttons, movement and wheel.</summary>
    public const byte MouseReportId = 2;

    /// <summary>Report ID 3: absolute pointer buttons and position. Values are 0..32767.</summary>
    public const byte AbsolutePointerReportId = 3;

    /// <summary>
    /// PhoneInput uses the same 32767 for its own scale. The absolute report declares 0 as its
    /// Logical Minimum and 0x7FFF as its Logical Maximum, making it 5 bytes after its ID: one byte
    /// of three buttons and padding, then 16-bit X and Y. The relative mouse report differs, with X
    /// and Y signed from -32767 to 32767 and an 8-bit wheel after them.
    /// </summary>
    public const int AbsoluteMax = 32767;

    /// <summary>Report ID 4: consumer controls, one bit each - eject, voice command, menu and search.</summary>
    public const byte ConsumerReportId = 4;
    /// <summary>
    /// Masks for the consumer report's single byte, in the order the report map declares its four
    /// one-bit inputs: eject in bit 0, voice command in bit 1, menu in bit 2 and search in bit 3.
    /// The four upper bits are constant padding.
    /// </summary>
    public const byte ConsumerEject = 0x01, ConsumerVoice = 0x02, ConsumerMenu = 0x04, ConsumerSearch = 0x08;

    /// <summary>The report types a report reference names.</summary>
    public const byte ReportTypeInput = 1, ReportTypeOutput = 2;

    /// <summary>
    /// HID information: HID version 1.11, no country code, remote wake and normally connectable.
    /// </summary>
    public static readonly byte[] HidInformationValue = { 0x11, 0x01, 0x00, 0x03 };

    /// <summary>
    /// PnP ID: vendor ID source 2, vendor 0xFFFF, product 0x0001, version 0x0100.
    /// </summary>
    public static readonly byte[] PnpIdValue = { 0x02, 0xFF, 0xFF, 0x01, 0x00, 0x00, 0x01 };

    /// <summary>The keyboard (report ID 1) and the relative mouse (report ID 2).</summary>
    public static readonly byte[] ReportMapValue =
    {
        0x05, 0x01,             // Usage Page (Generic Desktop)
        0x09, 0x06,             // Usage (Keyboard)
        0xA1, 0x01,             // Collection (Application)
        0x85, 0x01,             //   Report ID (1)
        0x05, 0x07,             //   Usage Page (Keyboard)
        0x19, 0xE0,             //   Usage Minimum (Left Control)
        0x29, 0xE7,             //   Usage Maximum (Right GUI)
        0x15, 0x00,             //   Logical Minimum (0)
        0x25, 0x01,             //   Logical Maximum (1)
        0x75, 0x01,             //   Report Size (1)
        0x95, 0x08,             //   Report Count (8)
        0x81, 0x02,             //   Input (Data, Variable, Absolute) - modifiers
        0x95, 0x01,             //   Report Count (1)
        0x75, 0x08,             //   Report Size (8)
        0x81, 0x01,             //   Input (Constant) - reserved
        0x15, 0x00,             //   Logical Minimum (0)
        0x25, 0x01,             //   Logical Maximum (1)
        0x95, 0x05,             //   Report Count (5)
        0x75, 0x01,             //   Report Size (1)
        0x05, 0x08,             //   Usage Page (LEDs)
        0x19, 0x01,             //   Usage Minimum (1)
        0x29, 0x05,             //   Usage Maximum (5)
        0x91, 0x02,             //   Output (Data, Variable, Absolute)
        0x95, 0x01,             //   Report Count (1)
        0x75, 0x03,             //   Report Size (3)
        0x91, 0x01,             //   Output (Constant) - padding
        0x95, 0x06,             //   Report Count (6)
        0x75, 0x08,             //   Report Size (8)
        0x15, 0x00,             //   Logical Minimum (0)
        0x25, 0x65,             //   Logical Maximum (101)
        0x05, 0x07,             //   Usage Page (Keyboard)
        0x19, 0x00,             //   Usage Minimum (0)
        0x29, 0x65,             //   Usage Maximum (101)
        0x81, 0x00,             //   Input (Data, Array) - keys
        0xC0,                   // End Collection
        0x05, 0x01,             // Usage Page (Generic Desktop)
        0x09, 0x02,             // Usage (Mouse)
        0xA1, 0x01,             // Collection (Application)
        0x85, 0x02,             //   Report ID (2)
        0x09, 0x01,             //   Usage (Pointer)
        0xA1, 0x00,             //   Collection (Physical)
        0x05, 0x09,             //     Usage Page (Button)
        0x19, 0x01,             //     Usage Minimum (1)
        0x29, 0x03,             //     Usage Maximum (3)
        0x15, 0x00,             //     Logical Minimum (0)
        0x25, 0x01,             //     Logical Maximum (1)
        0x95, 0x03,             //     Report Count (3)
        0x75, 0x01,             //     Report Size (1)
        0x81, 0x02,             //     Input (Data, Variable, Absolute) - buttons
        0x95, 0x01,             //     Report Count (1)
        0x75, 0x05,             //     Report Size (5)
        0x81, 0x01,             //     Input (Constant) - padding
        0x05, 0x01,             //     Usage Page (Generic Desktop)
        0x09, 0x30,             //     Usage (X)
        0x09, 0x31,             //     Usage (Y)
        0x16, 0x01, 0x80,       //     Logical Minimum (-32767)
        0x26, 0xFF, 0x7F,       //     Logical Maximum (32767)
        0x75, 0x10,             //     Report Size (16)
        0x95, 0x02,             //     Report Count (2)
        0x81, 0x06,             //     Input (Data, Variable, Relative) - movement
        0x09, 0x38,             //     Usage (Wheel)
        0x15, 0x81,             //     Logical Minimum (-127)
        0x25, 0x7F,             //     Logical Maximum (127)
        0x75, 0x08,             //     Report Size (8)
        0x95, 0x01,             //     Report Count (1)
        0x81, 0x06,             //     Input (Data, Variable, Relative) - wheel
        0xC0,                   //   End Collection
        0xC0,                   // End Collection
    };

    /// <summary>The absolute pointer (report ID 3) and the consumer controls (report ID 4).</summary>
    public static readonly byte[] ReportMapAdditions =
    {
        0x05, 0x01,             // Usage Page (Generic Desktop)
        0x09, 0x02,             // Usage (Mouse)
        0xA1, 0x01,             // Collection (Application)
        0x85, 0x03,             //   Report ID (3)
        0x09, 0x01,             //   Usage (Pointer)
        0xA1, 0x00,             //   Collection (Physical)
        0x05, 0x09,             //     Usage Page (Button)
        0x19, 0x01,             //     Usage Minimum (1)
        0x29, 0x03,             //     Usage Maximum (3)
        0x15, 0x00,             //     Logical Minimum (0)
        0x25, 0x01,             //     Logical Maximum (1)
        0x95, 0x03,             //     Report Count (3)
        0x75, 0x01,             //     Report Size (1)
        0x81, 0x02,             //     Input (Data, Variable, Absolute) - buttons
        0x95, 0x01,             //     Report Count (1)
        0x75, 0x05,             //     Report Size (5)
        0x81, 0x03,             //     Input (Constant, Variable) - padding
        0x05, 0x01,             //     Usage Page (Generic Desktop)
        0x09, 0x30,             //     Usage (X)
        0x09, 0x31,             //     Usage (Y)
        0x15, 0x00,             //     Logical Minimum (0)
        0x26, 0xFF, 0x7F,       //     Logical Maximum (32767)
        0x75, 0x10,             //     Report Size (16)
        0x95, 0x02,             //     Report Count (2)
        0x81, 0x02,             //     Input (Data, Variable, Absolute) - position
        0xC0,                   //   End Collection
        0xC0,                   // End Collection
        0x05, 0x0C,             // Usage Page (Consumer)
        0x09, 0x01,             // Usage (Consumer Control)
        0xA1, 0x01,             // Collection (Application)
        0x85, 0x04,             //   Report ID (4)
        0x15, 0x00,             //   Logical Minimum (0)
        0x25, 0x01,             //   Logical Maximum (1)
        0x75, 0x01,             //   Report Size (1)
        0x95, 0x01,             //   Report Count (1)
        0x09, 0xB8,             //   Usage (Eject)
        0x81, 0x02,             //   Input (Data, Variable, Absolute)
        0x09, 0xCF,             //   Usage (Voice Command)
        0x81, 0x02,             //   Input (Data, Variable, Absolute)
        0x09, 0x40,             //   Usage (Menu)
        0x81, 0x02,             //   Input (Data, Variable, Absolute)
        0x0A, 0x21, 0x02,       //   Usage (AC Search)
        0x81, 0x02,             //   Input (Data, Variable, Absolute)
        0x95, 0x04,             //   Report Count (4)
        0x81, 0x03,             //   Input (Constant, Variable) - padding
        0xC0,                   // End Collection
    };

    /// <summary>The report map with the additions after it.</summary>
    public static readonly byte[] ExtendedReportMapValue = [.. ReportMapValue, .. ReportMapAdditions];

    /// <summary>A 16-bit assigned number as a full 128-bit Bluetooth UUID.</summary>
    public static string Full(ushort id) => $"0000{id:X4}-0000-1000-8000-00805F9B34FB";

    /// <summary>A 16-bit assigned number as four hex digits.</summary>
    public static string Short(ushort id) => id.ToString("X4");
}
