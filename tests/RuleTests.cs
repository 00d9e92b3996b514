/*
 * Checks pure rules with plain values and no window: PressWatch's verdicts over millisecond times,
 * the bytes HidReports builds, and what Situations.Tell chooses.
 */
using Galvinex.Core.App;
using Galvinex.Core.Hid;
using Galvinex.Core.Input;
using Galvinex.Core.Screen;
using Xunit;

namespace Galvinex.Tests;

/// <summary>The rules the jobs rest on: when presses count as unanswered, the report bytes, and what Situations.Tell says.</summary>
public class RuleTests
{
    [Fact]
    public void ThreePressesUnansweredForSixSecondsMakeTheCardDueUntilDismissed()
    {
        // After presses at 0, 1000 and 2000 with no screen change, the card comes due at 6000 but
        // not 5999. After Dismiss, three more presses bring it back by 11001. A change after the
        // press at 12000 answers it and clears the count.
        var watch = new PressWatch();
        foreach (long at in new long[] { 0, 1000, 2000 }) watch.Pressed(at);
        Assert.False(watch.Get(5999).CardDue);
        Assert.Equal(new PressState(PointerVerdict.NotAnswered, 3, 6000, true), watch.Get(6000));
        watch.Dismiss();
        Assert.False(watch.Get(6000).CardDue);
        foreach (long at in new long[] { 7000, 8000, 9000 }) watch.Pressed(at);
        Assert.True(watch.Get(11001).CardDue);
        watch.Pressed(12000);
        watch.Changed(12500);
        Assert.Equal(new PressState(PointerVerdict.Answered, 0, 0, false), watch.Get(20000));
    }

    [Fact]
    public void AChangeOnTheClocksBeatIsTheScreensOwnAndNudgesNeedTwoAnswers()
    {
        // With ClockMs 10000, the change at 110200 falls 200 ms after the 110000 beat, so it
        // counts as the screen's own and the press stays Unknown. Nudges give Answered only after
        // the third nudge-and-change pair.
        var watch = new PressWatch { ClockMs = 10000 };
        watch.Changed(100_000);
        watch.Pressed(109_500);
        watch.Changed(110_200);
        Assert.Equal(PointerVerdict.Unknown, watch.Get(110_300).Verdict);
        watch.Nudged(120_000);
        watch.Changed(125_000);
        watch.Nudged(130_000);
        watch.Changed(131_000);
        Assert.NotEqual(PointerVerdict.Answered, watch.Get(131_100).Verdict);
        watch.Nudged(132_000);
        watch.Changed(133_000);
        Assert.Equal(PointerVerdict.Answered, watch.Get(133_100).Verdict);
    }

    [Fact]
    public void ReportsClampTheirFieldsAndWriteLowBytesFirst()
    {
        // Mouse clamps x and y to ±32767 and the wheel to ±127, writing 16-bit fields low byte
        // first: -1 is FF FF, -40000 becomes -32767 (01 80), and -200 becomes 0x81. Absolute keeps
        // 3 button bits and clamps to 32767 and 0. Keyboard drops the seventh key.
        Assert.Equal(new byte[] { 1, 0xFF, 0xFF, 0x01, 0x80, 0x81 }, HidReports.Mouse(MouseButtons.Left, -1, -40000, -200));
        Assert.Equal(new byte[] { 7, 0xFF, 0x7F, 0, 0 }, HidReports.AbsolutePointer((MouseButtons)0xFF, 40000, -5));
        Assert.Equal(new byte[] { 2, 0, 4, 5, 6, 7, 8, 9 }, HidReports.Keyboard(KeyModifiers.LeftShift, 4, 5, 6, 7, 8, 9, 10));
        // These lengths match the arrays above, with no report ID byte; an unknown ID gives 0.
        Assert.Equal(new[] { 8, 6, 5, 1, 0 }, new byte[] { HidPayload.Keyboard, HidPayload.Mouse, HidPayload.Absolute, HidPayload.Consumer, 99 }.Select(HidReports.LengthOf));
    }

    static readonly HidStatus Ready = new(RadioState.Ready, true, true, 1, 1, true, false, false, null);

    /// <summary>
    /// Builds healthy facts (a 100 ms old frame, a phone connected before), so each case changes
    /// only what it tests.
    /// </summary>
    static Facts With(ScreenState screen, long frameAge = 100, long opening = 0, bool pictureGuard = false,
                      HidStatus? hid = null, bool bluetoothGuard = false, PressState presses = default, bool wasConnected = true)
        => new(screen, null, "", frameAge, opening, pictureGuard, hid ?? Ready, bluetoothGuard, presses, wasConnected);

    [Fact]
    public void APictureIsLiveOnlyWhileFreshAndTheGuardOutranksTheScreen()
    {
        // A frame under 4000 ms keeps the picture live. At 4000 ms, or -1 with no frame, a restart
        // card appears, as it does after 8000 ms of opening. The picture guard outranks the screen
        // state and puts its fix on the first link.
        Assert.Null(Situations.Tell(With(ScreenState.Live, 3999)).Card);
        Assert.Equal(Light.Good, Situations.Tell(With(ScreenState.Live, 3999)).Light);
        Assert.Equal(Fix.RestartPicture, Situations.Tell(With(ScreenState.Live, 4000)).Card?.Fix);
        Assert.Equal(Fix.RestartPicture, Situations.Tell(With(ScreenState.Live, -1)).Card?.Fix);
        Assert.True(Situations.Tell(With(ScreenState.Opening, opening: 7999)).Card?.Busy);
        Assert.Equal(Fix.RestartPicture, Situations.Tell(With(ScreenState.Opening, opening: 8000)).Card?.Fix);
        var guarded = Situations.Tell(With(ScreenState.NoDevice, pictureGuard: true));
        Assert.Equal(Fix.ForgivePicture, guarded.Card?.Fix);
        Assert.Equal((LinkState.Unknown, Fix.ForgivePicture), (guarded.Links[0].State, guarded.Links[0].Fix));
        Assert.Equal(Light.Bad, Situations.Tell(With(ScreenState.Failed, hid: Ready with { Connected = false })).Light);
    }

    [Fact]
    public void TheControlBannerFollowsTheGuardTheRadioAndTheConnection()
    {
        var lost = Ready with { Connected = false };
        // The Bluetooth guard outranks the radio, and a radio that is not allowed outranks the
        // lost connection. An unknown radio shows a banner only when there is an error.
        Assert.Equal(Fix.ForgiveBluetooth, Situations.Tell(With(ScreenState.Live, hid: lost with { Radio = RadioState.Off }, bluetoothGuard: true)).Banner?.Fix);
        Assert.Equal(Fix.OpenBluetoothPrivacy, Situations.Tell(With(ScreenState.Live, hid: lost with { Radio = RadioState.NotAllowed })).Banner?.Fix);
        Assert.Null(Situations.Tell(With(ScreenState.Live, hid: lost with { Radio = RadioState.Unknown })).Banner);
        Assert.Equal(Fix.RetryBluetooth, Situations.Tell(With(ScreenState.Live, hid: lost with { Radio = RadioState.Unknown, Error = "x" })).Banner?.Fix);
        var first = Situations.Tell(With(ScreenState.Live, hid: lost, wasConnected: false)).Banner;
        var again = Situations.Tell(With(ScreenState.Live, hid: lost)).Banner;
        Assert.Equal((Fix.ShowPairing, Fix.ShowPairing), (first?.Fix, again?.Fix));
        Assert.NotEqual(first?.Text, again?.Text);
        Assert.False(Situations.Tell(With(ScreenState.Live, hid: Ready with { PointReady = false })).Banner?.Serious);
        var unanswered = new PressState(PointerVerdict.NotAnswered, 3, 6000, true);
        // Unanswered presses give a dismissible banner, but none when the frame is 5000 ms old.
        // When the card is not due, only link index 5 turns Bad.
        Assert.True(Situations.Tell(With(ScreenState.Live, presses: unanswered)).Banner?.CanDismiss);
        Assert.Null(Situations.Tell(With(ScreenState.Live, 5000, presses: unanswered)).Banner);
        Assert.Equal(LinkState.Bad, Situations.Tell(With(ScreenState.Live, presses: unanswered with { CardDue = false })).Links[5].State);
    }
}
