/*
 * Immutable records for the status display: a Situation bundles an optional Card and Banner, a
 * Light with its tip text and the Links, while Facts holds the screen, input and Bluetooth
 * observations.
 */
using System.Collections.Generic;
using Galvinex.Core.Hid;
using Galvinex.Core.Input;
using Galvinex.Core.Screen;

namespace Galvinex.Core.App;

public sealed record Card(string Title, string? Text, string Button, Fix Fix, bool Busy = false);

public sealed record Banner(string? Text, string? Button, Fix Fix, bool Serious, bool CanDismiss = false);

/// <summary>
/// Button and Fix default to null and Fix.None, so a link that offers no action needs only its
/// name, state and text.
/// </summary>
public sealed record Link(string Name, LinkState State, string Text, string? Button = null, Fix Fix = Fix.None);

/// <summary>
/// Record equality compares Links by reference, so two Situations with equal but separate link
/// lists are not equal.
/// </summary>
public sealed record Situation(
    Card? Card,
    Banner? Banner,
    Light Light,
    string LightTip,
    IReadOnlyList<Link> Links);

public sealed record Facts(
    ScreenState Screen,
    string? ScreenProblem,
    string PhoneName,
    long FrameAgeMs,
    long OpeningForMs,
    bool PictureGuardTripped,
    HidStatus Hid,
    bool BluetoothGuardTripped,
    PressState Presses,
    bool PhoneWasConnected);
