/*
 * Opens the plain demonstration and pumps the headless dispatcher until the fake phone's 786 by
 * 1704 picture is live, then checks that Bluetooth connects and that starting it was logged.
 */
using Avalonia.Headless.XUnit;
using Galvinex.Core.Screen;
using Xunit;

namespace Galvinex.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void TheDemonstrationOpensWithTheFakePhonesPicture()
    {
        var (window, _) = Harness.Open("--demo");
        Assert.True(Harness.Pump(() => window.Parts.Frames.Sequence > 0));
        Assert.Equal(ScreenState.Live, window.Parts.Screen.State);
        Assert.Equal((786, 1704), window.Parts.Frames.Size);
        Assert.True(Harness.Pump(() => window.Parts.Hid.GetStatus().Connected));
        Assert.Contains(window.Parts.Log.Recent(), l => l.Contains("[view ] starting Bluetooth"));
        window.Close();
    }
}
