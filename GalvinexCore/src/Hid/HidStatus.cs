namespace Galvinex.Core.Hid;

/// <summary>
/// A snapshot of the host: the radio state, whether it is advertising, whether a phone is
/// connected, how many subscribers the mouse and keyboard reports have, whether the point
/// is ready, whether the phone is asleep, and whether it is being kept awake.
/// <c>Error</c>, when set, describes what went wrong.
/// </summary>
public sealed record HidStatus(
    RadioState Radio,
    bool Advertising,
    bool Connected,
    int MouseSubscribers,
    int KeyboardSubscribers,
    bool PointReady,
    bool PhoneAsleep,
    bool KeepingAwake,
    string? Error);
