/*
 * Drives the demonstration window with Avalonia's headless input and checks what the fake phone
 * receives and what the window shows. Each test opens its own window through Harness and pumps the
 * dispatcher until the expected state arrives or time runs out. Assertion messages show the value
 * actually seen.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Galvinex.App.Ui;
using Galvinex.Core;
using Galvinex.Core.App;
using Galvinex.Core.Screen;
using Xunit;

namespace Galvinex.Tests;

/// <summary>The jobs done in the window: typing, pointing, what it shows and what its buttons do.</summary>
public class WindowTests
{
    // The window is 416 by 780; the picture fills the 360 left of the button column.
    static readonly Point Middle = new(180, 390);
    // Where Middle lands on the fake phone's 393 by 852 screen.
    static readonly (double X, double Y) FakePhoneMiddle = (393 / 2.0, 852 / 2.0);

    /// <summary>
    /// Moving first puts the pointer over the point before pressing.
    /// </summary>
    static void Click(MainWindow w, Point p)
    {
        w.MouseMove(p);
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
    }

    /// <summary>
    /// Sends the logical and physical key together, pressed then released, with no modifiers.
    /// </summary>
    static void Type(MainWindow w, PhysicalKey key, Key k)
    {
        w.KeyPress(k, RawInputModifiers.None, key, null);
        w.KeyRelease(k, RawInputModifiers.None, key, null);
    }

    [AvaloniaFact]
    public void KeysTypedAfterAClickReachThePhoneUntilEscape()
    {
        var (w, phone) = Harness.Live();
        // The click hands the keyboard to the phone, so the three keys arrive there as hi0.
        Click(w, Middle);
        Type(w, PhysicalKey.H, Key.H);
        Type(w, PhysicalKey.I, Key.I);
        Type(w, PhysicalKey.Digit0, Key.D0);
        Assert.True(Harness.Pump(() => phone.Typed == "hi0"), phone.Typed);
        // Escape gives the keyboard back to the Mac: the next key stays here.
        Type(w, PhysicalKey.Escape, Key.Escape);
        Type(w, PhysicalKey.J, Key.J);
        // J gets 1.5 seconds to arrive before the text is checked as unchanged and nothing is left
        // held.
        Harness.Pump(1500);
        Assert.Equal("hi0", phone.Typed);
        Assert.Equal((0, 0, 0), ((int)phone.Held.Modifiers, phone.Held.Keys, (int)phone.Held.Consumer));
        w.Close();
    }

    [AvaloniaFact]
    public void AClickADragAndAScrollReachThePhoneWhereTheyWereMade()
    {
        var (w, phone) = Harness.Live();
        Click(w, Middle);
        Assert.True(Harness.Pump(() => phone.Taps == 1));
        Assert.Equal(FakePhoneMiddle.X, phone.LastTap.X, 1.0);
        Assert.Equal(FakePhoneMiddle.Y, phone.LastTap.Y, 1.0);
        Assert.Equal(1, phone.Page);

        // A drag upwards scrolls the page up and is no tap.
        w.MouseMove(new Point(100, 500));
        w.MouseDown(new Point(100, 500), MouseButton.Left);
        w.MouseMove(new Point(100, 300));
        Harness.Pump(100);
        w.MouseUp(new Point(100, 300), MouseButton.Left);
        // The drag must end with nothing pressed and a scroll below -150, without adding a tap.
        Assert.True(Harness.Pump(() => !phone.Pressed && phone.Scroll < -150), $"{phone.Scroll}");
        Assert.Equal(1, phone.Taps);
        // The pointer ends where the drag stopped: 300 of 780 pixels is about 327.7 of the phone's
        // 852, within 10.
        Assert.Equal(300 / 780.0 * 852, phone.PointerY, 10.0);

        var before = phone.Scroll;
        // A wheel delta of -1 moves the scroll at least 50 further below its previous value.
        w.MouseWheel(Middle, new Vector(0, -1));
        Assert.True(Harness.Pump(() => !phone.Pressed && phone.Scroll < before - 50), $"{phone.Scroll}");
        w.Close();
    }

    [AvaloniaFact]
    public void APhoneThatIgnoresThePointerEndsInTheAssistiveTouchBanner()
    {
        var (w, phone) = Harness.Live("--demo=noat");
        // Three clicks a second apart on the noat phone must bring the AssistiveTouch banner
        // within ten seconds, with no tap reaching the phone.
        for (int i = 0; i < 3; i++) { Click(w, Middle); Harness.Pump(1000); }
        Assert.True(Harness.Pump(() => w.Situation.Banner?.Fix == Fix.ShowAssistiveTouch, 10000), $"{w.Situation.Banner}");
        Assert.Equal(0, phone.Taps);
        // Its button opens the page that tells how to turn AssistiveTouch on.
        w.Apply(w.Situation.Banner!.Fix);
        Assert.Equal(PanelPage.AssistiveTouch, Harness.Panel(w).Page);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("live", Fix.None, Fix.None, Light.Good)]
    [InlineData("noat", Fix.None, Fix.None, Light.Good)]
    [InlineData("nophone", Fix.ShowCable, Fix.None, Light.Warn)]
    [InlineData("noperm", Fix.OpenCameraSettings, Fix.None, Light.Warn)]
    [InlineData("opening", Fix.None, Fix.None, Light.Warn)]
    [InlineData("nobt", Fix.None, Fix.ShowPairing, Light.Warn)]
    [InlineData("btoff", Fix.None, Fix.OpenBluetoothSettings, Light.Warn)]
    public void EachDemonstrationShowsItsCardBannerLightAndChecklist(string variant, Fix card, Fix banner, Light light)
    {
        var (w, _) = Harness.Open("--demo=" + variant);
        Assert.True(Harness.Pump(() => w.Situation.Light == light && (w.Situation.Card?.Fix ?? Fix.None) == card
                                       && (w.Situation.Banner?.Fix ?? Fix.None) == banner),
            $"{w.Situation.Card} {w.Situation.Banner} {w.Situation.Light}");
        Assert.Equal(6, w.Situation.Links.Count);
        // The checklist's bad line offers the same way out as the card or the banner.
        var bad = w.Situation.Links.Where(l => l.State == LinkState.Bad).Select(l => l.Fix).ToArray();
        // With no card and no banner, no link is Bad; otherwise exactly one link is Bad, carrying
        // the card's fix or, failing that, the banner's.
        Assert.Equal(card == Fix.None && banner == Fix.None ? [] : new[] { card == Fix.None ? banner : card }, bad);
        if (variant == "opening") Assert.True(w.Situation.Card!.Busy);
        w.Close();
    }

    [AvaloniaFact]
    public void TheFixesDoWhatTheirButtonsSay()
    {
        var (w, _) = Harness.Open("--demo=nophone");
        Assert.True(Harness.Pump(() => w.Situation.Card?.Fix == Fix.ShowCable));
        w.Apply(Fix.ShowCable);
        Assert.Equal(PanelPage.Cable, Harness.Panel(w).Page);
        // A phone never connected gets the pairing page.
        w.Apply(Fix.ShowPairing);
        Assert.Equal(PanelPage.Pairing, Harness.Panel(w).Page);
        // A restart brings the picture back.
        w.Apply(Fix.RestartPicture);
        Assert.True(Harness.Pump(() => w.Parts.Screen.State == ScreenState.Live && w.Situation.Card is null && w.Parts.Frames.Sequence > 0));
        // Forgiving the picture starts its source again.
        int starts = w.Parts.Log.Recent().Count(l => l.Contains("starting the picture source"));
        w.Apply(Fix.ForgivePicture);
        // Forgiving restarts the picture source exactly once, seen as one more start line, and
        // clears the guard.
        Assert.Equal(starts + 1, w.Parts.Log.Recent().Count(l => l.Contains("starting the picture source")));
        Assert.False(w.Parts.Guard.Tripped("picture"));
        // The demonstration opens no settings page and says so.
        w.Apply(Fix.OpenCameraSettings);
        Assert.Contains(w.Parts.Log.Recent(), l => l.Contains("would open the settings page for OpenCameraSettings"));
        w.Close();

        // A live phone counts as connected before, so ShowPairing opens the page for pairing
        // again.
        var (again, _) = Harness.Live();
        again.Apply(Fix.ShowPairing);
        Assert.Equal(PanelPage.PairingAgain, Harness.Panel(again).Page);
        again.Close();
    }

    [AvaloniaFact]
    public void PanelSwitchOpensItsPageAndShotSwitchSavesAPngAndCloses()
    {
        var (w, _) = Harness.Live("--panel=diagnostics");
        Assert.Equal(PanelPage.Diagnostics, Harness.Panel(w).Page);
        // The page opened again after the phone left shows the links once it is back.
        var screen = (Galvinex.App.Demo.DemoScreen)w.Parts.Screen;
        w.ShowPanel(PanelPage.None);
        // Pretend makes the screen report no device until Restart. The panel is reopened in
        // between so the test can check that it shows the links once the phone is back.
        screen.Pretend = ScreenState.NoDevice;
        Assert.True(Harness.Pump(() => w.Situation.Links.Any(l => l.State == LinkState.Bad)));
        w.ShowPanel(PanelPage.Diagnostics);
        screen.Restart();
        Assert.True(Harness.Pump(() => w.Situation.Links.All(l => l.State != LinkState.Bad)));
        var shown = Harness.Panel(w).GetLogicalDescendants().OfType<Avalonia.Controls.TextBlock>().Select(t => t.Text).ToList();
        Assert.All(w.Situation.Links, l => Assert.Contains(l.Text, shown));
        w.Close();

        // The file name is per process, and any old file is deleted first so it cannot pass the
        // check.
        string file = Path.Combine(Path.GetTempPath(), $"galvinex-shot-{Environment.ProcessId}.png");
        File.Delete(file);
        var (shot, _) = Harness.Open("--demo", "--shot=" + file, "--shot-after=300");
        // With --shot, the window saves its picture after 300 ms and closes, so the test waits for
        // it to hide.
        Assert.True(Harness.Pump(() => !shot.IsVisible));
        byte[] png = File.ReadAllBytes(file);
        // The file starts with the PNG signature, and bytes 16 to 19 of the header chunk hold the
        // width, big-endian.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        // Twice the window's size: 832 by 1560.
        Assert.Equal(832, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
        File.Delete(file);
    }
}
