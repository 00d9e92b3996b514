/*
 * Starts the program: Main parses the switches, picks the language, opens the log, hooks crash
 * logging and, outside a demonstration, holds an exclusive lock file so only one real copy runs,
 * then hands control to Avalonia. App builds one Parts bundle in Compose, from either the fake
 * demonstration parts or the Mac ones, and gives it to MainWindow. The parts start when the window
 * opens, and Shutdown tears them down once when the desktop lifetime stops or exits. The switches
 * are read once into the static Program.Asked, which Main, Compose and AfterOpening all read.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Galvinex.App.Demo;
using Galvinex.App.Mac;
using Galvinex.App.Ui;
using Galvinex.Core;
using Galvinex.Core.App;
using Galvinex.Core.Demo;
using Galvinex.Core.Hid;
using Galvinex.Core.Input;
using Galvinex.Core.Screen;

namespace Galvinex.App;

/// <summary>
/// Bundle of the services Compose builds for one run, handed whole to MainWindow and to Shutdown;
/// the three constants are part names given to CrashGuard and left again on shutdown.
/// </summary>
internal sealed class Parts
{
    public const string BluetoothPart = "bluetooth";
    public const string PicturePart = "picture";
    public const string CallBackPart = "reconnect";

    public required Log Log { get; init; }
    public required Settings Settings { get; init; }
    public required CrashGuard Guard { get; init; }
    public required FrameStore Frames { get; init; }
    public required IScreenSource Screen { get; init; }
    public required HidLink Hid { get; init; }
    public required PressWatch Watch { get; init; }
    public required IPlatform Platform { get; init; }
    public required bool Demo { get; init; }
}

/// <summary>The platform part for the demonstration: it only says what it would do.</summary>
internal sealed class NoPlatform : IPlatform
{
    private readonly Action<string> _log;
    public NoPlatform(Action<string> log) { _log = log; }
    /// <summary>
    /// Returns false, so callers see that no settings page was opened.
    /// </summary>
    public bool OpenSettings(Fix fix) { _log($"[demo ] would open the settings page for {fix}"); return false; }
    public void Reveal(string path) => _log("[demo ] would show " + path);
    public string? CurrentInputSource() => null;
    public bool CanTellInputSource => false;
    public string? SystemFacts() => null;
}

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Parsed before anything else because the language, the log's echo flag and the lock all
        // depend on the switches.
        Asked = Options.Parse(args);
        string saidBySystem = SystemLanguage();
        // A demonstration ignores the saved language and uses auto unless --language was given;
        // the real program falls back to the language read from the settings file.
        Lang.Init(Asked.Language ?? (Asked.Demo == null ? Settings.ReadProgramLanguage(AppPaths.SettingsFile)
                                                         : "auto"), saidBySystem);
        Log log = new Log(AppPaths.LogFile) { Echo = Asked.Echo };
        log.Write($"[start] Galvinex iPhone {Version} on {RuntimeInformation.OSDescription}, "
                + $"system version {Environment.OSVersion.Version} ({RuntimeInformation.ProcessArchitecture})"
                + (Asked.Demo == null ? "" : $", demonstration: {Asked.Demo}"));
        log.Write($"[start] language {Lang.Code} ({Lang.Choice}, system \"{saidBySystem}\")");
        // Exceptions that escape any thread are only written to the log here.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Write($"[crash] {e.ExceptionObject}");
        // Faulted tasks that nobody awaited are logged by their innermost exception and then
        // marked observed.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            log.Write($"[task ] {e.Exception.GetBaseException().GetType().Name}: {e.Exception.GetBaseException().Message}");
            e.SetObserved();
        };

        // Held open for the whole run and disposed in the finally block; FileShare.None makes a
        // second open of the same file fail with IOException. Any other failure is only logged,
        // and the program runs without the lock.
        FileStream? onlyOne = null;
        if (Asked.Demo == null)
        {
            // Demonstrations may share the machine with the real program; a second real program would
            // drive the same iPhone connection from two places, so it steps aside.
            try { onlyOne = new FileStream(Path.Combine(AppPaths.Data, "running.lock"),
                                           FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { log.Write("[start] another copy is already running; leaving"); return 0; }
            catch (Exception e) { log.Write($"[start] could not check for another copy: {e.Message}"); }
        }

        try
        {
            // Set before Avalonia starts because Compose and the menu read the static App.Log.
            App.Log = log;
            // Returns the lifetime's exit code; with OnMainWindowClose, closing the main window
            // ends the program, which the --shot switch relies on.
            return AppBuilder.Configure<App>().UsePlatformDetect()
                .With(new MacOSPlatformOptions { ShowInDock = true, DisableDefaultApplicationMenuItems = true })
                .StartWithClassicDesktopLifetime(args, ShutdownMode.OnMainWindowClose);
        }
        catch (Exception e)
        {
            // A failure while starting or running the window is logged and becomes exit code 1.
            log.Write($"[crash] {e}");
            return 1;
        }
        finally
        {
            log.Write("[stop ] the program has ended");
            onlyOne?.Dispose();
            log.Dispose();
        }
    }

    public const string Version = "1.4";

    /// <summary>The language the system says it uses; null when it says nothing.</summary>
    private static string SystemLanguage()
    {
        // On the mac the computer's own preference list is read from the system — it is the
        // answer.  Shells often export LANG=C, which says nothing and is not an answer.
        if (OperatingSystem.IsMacOS())
            try { string from = MacPlatform.PreferredLanguage(); if (!string.IsNullOrEmpty(from)) return from; }
            catch (Exception) { }
        // LC_ALL wins over LANG when it is set and not empty; C, POSIX and C.-prefixed values
        // carry no language and give null. For example, LANG=ru_RU.UTF-8 with no LC_ALL returns
        // ru_RU.UTF-8.
        string? lcAll = Environment.GetEnvironmentVariable("LC_ALL");
        string? language = lcAll is { Length: > 0 } ? lcAll : Environment.GetEnvironmentVariable("LANG");
        return string.IsNullOrEmpty(language) || language == "C" || language == "POSIX" || language.StartsWith("C.", StringComparison.Ordinal)
             ? null : language;
    }

    /// <summary>The switches the program was started with.</summary>
    internal static Options Asked { get; set; } = new();
}

internal sealed class Options
{
    /// <summary>null — the real program; otherwise a demonstration: "live" — a fake iPhone; "noat" — one that ignores the pointer; "nophone"/"noperm"/"opening" — the screen's pretended states; "nobt"/"btoff" — the Bluetooth trouble.</summary>
    public string? Demo { get; private set; }
    /// <summary>Write what the program says to the console, not only the log file — so a run can be watched.</summary>
    public bool Echo { get; private set; }
    /// <summary>Save the program's own picture to this PNG this long after the window opens, and quit.</summary>
    public string? ShotFile { get; private set; }
    /// <summary>
    /// Delay in milliseconds before the --shot picture is taken; --shot-after replaces it.
    /// </summary>
    public int ShotAfterMs { get; private set; } = 2500;
    /// <summary>Open this page over the frame straight away — for checking how a page is laid out.</summary>
    public string? Panel { get; private set; }
    /// <summary>A language to use this time only.</summary>
    public string? Language { get; private set; }

    public static Options Parse(string[] args)
    {
        var o = new Options();
        // GALVINEX_ARGS adds switches from the environment.
        string? more = Environment.GetEnvironmentVariable("GALVINEX_ARGS");
        // Environment switches are appended after the command line, and each match overwrites, so
        // a later switch wins: --demo on the command line followed by --demo=noat from the
        // environment ends as noat.
        if (!string.IsNullOrWhiteSpace(more))
            args = [.. args, .. more.Split(' ', StringSplitOptions.RemoveEmptyEntries)];
        foreach (string a in args)
        {
            // Values are cut after a fixed prefix length: --demo= is 7 characters, so --demo=nobt
            // gives nobt. --shot-after=3000 is cut at 13, and a value that is not a number leaves
            // 2500. Only the four listed languages are accepted; any other --language value is
            // ignored.
            if (a == "--demo") o.Demo = "live";
            else if (a.StartsWith("--demo=", StringComparison.Ordinal)) o.Demo = a[7..];
            else if (a == "--echo") o.Echo = true;
            else if (a.StartsWith("--shot=", StringComparison.Ordinal)) o.ShotFile = a[7..];
            else if (a.StartsWith("--shot-after=", StringComparison.Ordinal)
                  && int.TryParse(a[13..], out int after)) o.ShotAfterMs = after;
            else if (a.StartsWith("--panel=", StringComparison.Ordinal)) o.Panel = a[8..];
            else if (a is "--language=ru" or "--language=en" or "--language=ro" or "--language=uk") o.Language = a[11..];
        }
        // Off the Mac there is no real iPhone side, so the demonstration runs unless GALVINEX_FAKE_MAC=1 says otherwise.
        if (o.Demo == null && !OperatingSystem.IsMacOS() && Environment.GetEnvironmentVariable("GALVINEX_FAKE_MAC") != "1") o.Demo = "live";
        return o;
    }
}

internal sealed class App : Application
{
    public static Log Log { get; set; } = new Log(null);

    private Parts? _parts;
    /// <summary>
    /// Set by the first Shutdown call, so whichever of the two hooked events comes second does
    /// nothing.
    /// </summary>
    private bool _down;

    public override void Initialize()
    {
        Name = "Galvinex iPhone";
        // The screen's own colours do not depend on what the whole computer is set to.
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets parts and a window.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _parts = Compose();
            MainWindow window = new MainWindow(_parts);
            desktop.MainWindow = window;
            MakeMenu(desktop, window);
            // Both events call Shutdown, because either may end the run.
            desktop.ShutdownRequested += (_, _) => Shutdown();
            desktop.Exit += (_, _) => Shutdown();
            window.Opened += (_, _) =>
            {
                // The parts start only once the window exists.
                window.StartParts();
                AfterOpening(window);
            };
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The application menu: about and quit.</summary>
    private void MakeMenu(IClassicDesktopStyleApplicationLifetime desktop, MainWindow window)
    {
        // A failure here is logged, and the program runs on without this menu.
        try
        {
            // Item texts come from Lang.F with the application name filled in. The first item
            // opens the More page, and Q with the Meta modifier is the quit shortcut.
            NativeMenuItem about = new(Lang.F("О программе «{0}»", Name)),
                           quit = new(Lang.F("Завершить «{0}»", Name)) { Gesture = new KeyGesture(Key.Q, Avalonia.Input.KeyModifiers.Meta) };
            about.Click += (_, _) => { window.Activate(); window.ShowPanel(PanelPage.More); };
            quit.Click += (_, _) => desktop.TryShutdown();
            NativeMenu menu = new();
            menu.Add(about);
            menu.Add(new NativeMenuItemSeparator());
            menu.Add(quit);
            NativeMenu.SetMenu(this, menu);
        }
        catch (Exception e) { Log.Write($"[start] the menu was not made: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// Chooses demonstration or Mac parts from Program.Asked and routes their messages into one
    /// Log. In a demonstration, the settings get no file path and the crash guard uses a
    /// per-process temporary folder with no parts listed; the real program uses the data folder and
    /// five part names.
    /// </summary>
    internal static Parts Compose()
    {
        Log log = Log;
        Options asked = Program.Asked;
        bool demo = asked.Demo != null;
        Settings settings = new Settings(demo ? null : AppPaths.SettingsFile, log.Write);
        CrashGuard guard = new CrashGuard(demo ? Path.Combine(Path.GetTempPath(), $"galvinex-demo-{Environment.ProcessId}") : AppPaths.Data, log.Write,
            demo ? Array.Empty<string>() : new[] { Parts.BluetoothPart, Parts.PicturePart, MacPlatform.LanguagePart, Parts.CallBackPart, MacUsbScreenSource.SoundPart });
        FrameStore frames = new FrameStore();
        PressWatch watch = new PressWatch();

        IScreenSource screen;
        IHidPeripheral peripheral;
        IPlatform platform;
        if (demo)
        {
            FakePhone phone = new FakePhone { IgnoresPointer = asked.Demo == "noat" };
            // The nobt and btoff cases pass -1 instead of 900; btoff also reports the radio as
            // powered off, while nobt reports it on.
            peripheral = new SimulatedPeripheral(phone, asked.Demo is "nobt" or "btoff" ? -1 : 900)
            {
                RadioToReport = asked.Demo == "btoff" ? RadioState.Off : RadioState.Ready,
            };
            screen = new DemoScreen(frames, phone)
            {
                // Which state the demonstration pretends to be in.
                Pretend = asked.Demo switch
                {
                    "nophone" => ScreenState.NoDevice,
                    "noperm" => ScreenState.NotAllowed,
                    "opening" => ScreenState.Opening,
                    _ => ScreenState.Live,
                },
            };
            platform = new NoPlatform(log.Write);
            // The live and noat cases start as if a phone had been connected before.
            if (asked.Demo is "live" or "noat") settings.PhoneWasConnected = true;
        }
        else
        {
            (screen, peripheral, platform) = MacParts.Create(frames, log.Write, guard, settings);
        }

        screen.Log += log.Write;
        peripheral.Log += log.Write;
        // The aspect is read through a delegate, so HidLink gets the frame aspect current at each
        // call, not the value at start.
        HidLink hid = new HidLink(log.Write, peripheral, () => frames.Aspect);

        return new Parts
        {
            Log = log, Settings = settings, Guard = guard, Frames = frames,
            Screen = screen, Hid = hid, Watch = watch, Platform = platform, Demo = demo,
        };
    }

    /// <summary>
    /// Switches that look at the finished window: a page opened on its own, and the program's
    /// own picture saved to a file — for checking how a page looks.
    /// </summary>
    internal static void AfterOpening(MainWindow window)
    {
        Options asked = Program.Asked;
        // Matching ignores case, so --panel=more opens the More page; an unknown name fails
        // TryParse and is ignored. A known page opens 1200 ms after the window does.
        if (asked.Panel is { } name && Enum.TryParse<PanelPage>(name, true, out PanelPage page))
            DispatcherTimer.RunOnce(() => window.ShowPanel(page), TimeSpan.FromMilliseconds(1200));
        if (asked.ShotFile is { } file)
            DispatcherTimer.RunOnce(() =>
            {
                try
                {
                    // Rendered at twice the window size and 192 DPI: a 400 by 300 client area
                    // becomes an 800 by 600 PNG.
                    double scale = 2;
                    using RenderTargetBitmap bitmap = new RenderTargetBitmap(
                        new PixelSize((int)(window.ClientSize.Width * scale), (int)(window.ClientSize.Height * scale)),
                        new Avalonia.Vector(96 * scale, 96 * scale));
                    bitmap.Render(window);
                    bitmap.Save(file);
                }
                catch (Exception e) { Log.Write($"[shot ] {e.GetType().Name}: {e.Message}"); }
                // The window closes whether or not saving worked, which ends the program under
                // OnMainWindowClose.
                window.Close();
            }, TimeSpan.FromMilliseconds(asked.ShotAfterMs));
    }

    /// <summary>Closes the Bluetooth link and the picture source, then leaves the crash guard's parts — no more than once.</summary>
    private void Shutdown()
    {
        // Does nothing before Compose has run or after the first call.
        if (_down || _parts == null) return;
        _down = true;
        var parts = _parts;
        // Each teardown runs on the thread pool with a time limit, so a part that does not return
        // cannot hold up the exit: up to 4 seconds for Bluetooth and 3 for the picture source,
        // whose overrun is logged. Exceptions from Wait arrive wrapped, hence GetBaseException for
        // the picture source.
        try { Task.Run(async () => await parts.Hid.DisposeAsync()).Wait(TimeSpan.FromSeconds(4)); }
        catch (Exception e) { parts.Log.Write($"[stop ] Bluetooth: {e.GetType().Name}: {e.Message}"); }
        try { if (!Task.Run(parts.Screen.Dispose).Wait(TimeSpan.FromSeconds(3))) parts.Log.Write("[stop ] the picture source did not stop in time; leaving it"); }
        catch (Exception e) { parts.Log.Write($"[stop ] picture: {e.GetBaseException().GetType().Name}: {e.GetBaseException().Message}"); }
        // The guard's parts are left only after both teardowns finish or time out; the reconnect
        // part is left only while Tripped reports false for it.
        parts.Guard.Leave(Parts.BluetoothPart);
        parts.Guard.Leave(Parts.PicturePart);
        if (!parts.Guard.Tripped(Parts.CallBackPart)) parts.Guard.Leave(Parts.CallBackPart);
    }
}
