// Starts the program's demonstration in the headless Avalonia platform, joined as App does it.
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Galvinex.App;
using Galvinex.App.Demo;
using Galvinex.App.Ui;
using Galvinex.Core.App;
using Galvinex.Core.Demo;

[assembly: AvaloniaTestApplication(typeof(Galvinex.Tests.Harness))]
// The switches and the data folder are read from the process's environment.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Galvinex.Tests;

public static class Harness
{
    /// <summary>Settings, log and marks go to a folder of the tests' own, set before AppPaths is read.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void OwnFolder() =>
        Environment.SetEnvironmentVariable("GALVINEX_DATA_DIR", Path.Combine(Path.GetTempPath(), "galvinex-tests-" + Environment.ProcessId));

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App.App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>Parses the switches, composes the parts and opens the window, as App does.</summary>
    internal static (MainWindow Window, FakePhone Phone) Open(params string[] args)
    {
        Program.Asked = Options.Parse(args);
        App.App.Log = new Log(null);
        var window = new MainWindow(App.App.Compose());
        window.Opened += (_, _) => { window.StartParts(); App.App.AfterOpening(window); };
        window.Show();
        var phone = (FakePhone)typeof(DemoScreen).GetField("_phone", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(window.Parts.Screen)!;
        return (window, phone);
    }

    /// <summary>The demonstration with the phone connected and its picture live on the window.</summary>
    internal static (MainWindow Window, FakePhone Phone) Live(params string[] args)
    {
        var (window, phone) = Open(["--demo", .. args]);
        if (!Pump(() => window.Situation?.Links.All(l => l.State != LinkState.Bad) == true
                     && window.Parts.Hid.GetStatus() is { Connected: true, PointReady: true } && window.Parts.Frames.Sequence > 0))
            throw new TimeoutException("the demonstration did not come up");
        // The picture takes clicks from the next status tick on.
        Pump(600);
        return (window, phone);
    }

    internal static SidePanel Panel(MainWindow window) => window.GetVisualDescendants().OfType<SidePanel>().Single();

    /// <summary>Runs the dispatcher until the condition holds or the time is up.</summary>
    public static bool Pump(Func<bool> until, int ms = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!until() && clock.ElapsedMilliseconds < ms)
        {
            // A frame of the dispatcher's own loop, so its timers run as they do in the program.
            var frame = new DispatcherFrame();
            DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(20));
            Dispatcher.UIThread.PushFrame(frame);
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        return until();
    }

    public static void Pump(int ms) => Pump(() => false, ms);
}
