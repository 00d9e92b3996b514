// Starts the program's demonstration in the headless Avalonia platform, joined as App does it.
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Galvinex.App;
using Galvinex.App.Demo;
using Galvinex.App.Ui;
using Galvinex.Core.App;
using Galvinex.Core.Demo;

[assembly: AvaloniaTestApplication(typeof(Galvinex.Tests.Harness))]

namespace Galvinex.Tests;

public static class Harness
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Settings, log and marks go to a folder of the tests' own.
        Environment.SetEnvironmentVariable("GALVINEX_DATA_DIR", Path.Combine(Path.GetTempPath(), "galvinex-tests-" + Environment.ProcessId));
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

    /// <summary>Runs the dispatcher until the condition holds or the time is up.</summary>
    public static bool Pump(Func<bool> until, int ms = 5000)
    {
        var clock = Stopwatch.StartNew();
        while (!until() && clock.ElapsedMilliseconds < ms)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Thread.Sleep(10);
        }
        return until();
    }

    public static void Pump(int ms) => Pump(() => false, ms);
}
