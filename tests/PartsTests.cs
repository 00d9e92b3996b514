/*
 * Checks the parts Main and Compose set up before any window exists. Each test writes to a fresh
 * temporary folder. The process environment and the static language are shared, so tests that
 * change them restore them in a finally block, which works because tests run one at a time.
 */
using Galvinex.App;
using Galvinex.Core;
using Galvinex.Core.App;
using Xunit;

namespace Galvinex.Tests;

/// <summary>The parts Main and Compose set up before the window: switches, settings, language, log, guard and lock.</summary>
public class PartsTests
{
    /// <summary>
    /// Each call makes a new GUID-named folder, so no test reads another's settings, log or marks;
    /// nothing deletes it afterwards.
    /// </summary>
    static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "galvinex-part-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void SwitchesFromTheEnvironmentComeLaterAndUnknownOnesAreIgnored()
    {
        try
        {
            // GALVINEX_ARGS is read after the command line, so its --demo=noat and --language=en
            // win over --demo and --language=xx. The non-numeric --shot-after=abc leaves the 2500
            // ms default, and --panel=More is kept as given.
            Environment.SetEnvironmentVariable("GALVINEX_ARGS", "--demo=noat --language=en");
            var o = Options.Parse(["--demo", "--language=xx", "--shot-after=abc", "--panel=More"]);
            Assert.Equal(("noat", "en", 2500, "More"), (o.Demo, o.Language, o.ShotAfterMs, o.Panel));
            Environment.SetEnvironmentVariable("GALVINEX_ARGS", null);
            // With no switches the demonstration defaults to live, but setting GALVINEX_FAKE_MAC
            // turns that default off.
            Assert.Equal("live", Options.Parse([]).Demo);
            Environment.SetEnvironmentVariable("GALVINEX_FAKE_MAC", "1");
            Assert.Null(Options.Parse([]).Demo);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GALVINEX_ARGS", null);
            Environment.SetEnvironmentVariable("GALVINEX_FAKE_MAC", null);
        }
    }

    [Fact]
    public void SettingsAreKeptAndReadBack()
    {
        string file = Path.Combine(Folder(), "settings.txt");
        var said = new List<string>();
        // A second Settings on the same file reads these values back. The scroll speed of 5
        // returns as 3.0, while a 5 written straight into the file (next test) reads as the
        // default 1.0.
        var kept = new Settings(file, said.Add)
        {
            KeepAwake = false, ScrollSpeed = 5, ProgramLanguage = "uk", PhoneWasConnected = true, PictureShape = (1280, 720),
        };
        kept.SetWindow(-10, 20, 800, 600);
        var read = new Settings(file, said.Add);
        Assert.False(read.KeepAwake);
        Assert.Equal(3.0, read.ScrollSpeed);
        Assert.True(read.PhoneWasConnected);
        Assert.Equal((1280, 720), read.PictureShape);
        Assert.True(read.TryGetWindow(out int x, out int y, out int width, out int height));
        Assert.Equal((-10, 20, 800, 600), (x, y, width, height));
        Assert.Equal("uk", Settings.ReadProgramLanguage(file));
        Assert.Empty(said);
    }

    [Fact]
    public void SettingsOutOfRangeOrUnknownReadAsTheDefaults()
    {
        string file = Path.Combine(Folder(), "settings.txt");
        // Every line lies outside what Settings accepts, so each setting keeps its default and no
        // window is stored.
        File.WriteAllLines(file, ["program-language = de", "scroll-speed = 5", "picture-shape = 10x720", "window = 0,0,100,600", "keep-awake = maybe"]);
        var s = new Settings(file, _ => { });
        Assert.Equal(("auto", 1.0, (0, 0), true), (s.ProgramLanguage, s.ScrollSpeed, s.PictureShape, s.KeepAwake));
        Assert.False(s.TryGetWindow(out _, out _, out _, out _));
        Assert.Equal("auto", Settings.ReadProgramLanguage(file));
        Assert.Equal("auto", Settings.ReadProgramLanguage(Path.Combine(Folder(), "none.txt")));
    }

    [Fact]
    public void TheLanguageIsPickedAndEachLanguageHasItsWords()
    {
        // Pick takes a supported choice and the system locale for auto; the upper-case RO is not
        // taken, and German falls back to en. FromSystem ignores case, maps mo to ro, and gives en
        // for null or an empty part before the separator.
        Assert.Equal(("ro", "ru", "en"), (Lang.Pick("ro", "en_US"), Lang.Pick("auto", "ru-RU"), Lang.Pick("RO", "de_DE")));
        Assert.Equal(("uk", "ro", "en", "en"), (Lang.FromSystem("Uk-UA"), Lang.FromSystem("mo"), Lang.FromSystem(null), Lang.FromSystem("-RU")));
        const string russian = "Bluetooth на Mac выключен.";
        try
        {
            // Each Init replaces the process-wide language. T returns the translation of the
            // Russian source text, returns text it has no entry for unchanged, and returns the
            // source itself under ru.
            Lang.Init("uk", "ru_RU");
            Assert.Equal("Bluetooth на Mac вимкнено.", Lang.T(russian));
            Lang.Init(null, "ro_RO.UTF-8");
            Assert.Equal(("auto", "ro", "Bluetooth-ul Mac-ului este oprit."), (Lang.Choice, Lang.Code, Lang.T(russian)));
            Lang.Init("de", "fr_FR");
            Assert.Equal("Bluetooth on the Mac is off.", Lang.T(russian));
            Assert.Equal("Не знаю", Lang.T("Не знаю"));
            Lang.Init("ru", null);
            Assert.Equal(russian, Lang.T(russian));
        }
        finally { Lang.Init("ru", null); }
    }

    [Fact]
    public void TheLogWritesStampedLinesUntilDisposed()
    {
        string file = Path.Combine(Folder(), "log.txt");
        var log = new Log(file);
        log.Write("[test ] first");
        // After Dispose, Write no longer reaches the file but still enters Recent, so the file
        // holds one stamped line and Recent holds two.
        log.Dispose();
        log.Write("[test ] second");
        string written = File.ReadAllText(file);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[test \] first\n$", written);
        Assert.Equal(2, log.Recent().Length);
        Assert.EndsWith("second", log.Recent()[1]);
    }

    [Fact]
    public void TheCrashGuardTripsOnAPartLeftEnteredUntilForgiven()
    {
        string folder = Folder();
        // Entering picture and dropping the guard without Leave imitates a crash during that part,
        // leaving a mark for the next guard.
        new CrashGuard(folder, _ => { }, "picture").Enter("picture");
        var said = new List<string>();
        var guard = new CrashGuard(folder, said.Add, "picture", "bluetooth");
        Assert.True(guard.Tripped("picture"));
        Assert.False(guard.Tripped("bluetooth"));
        Assert.Contains(said, l => l.StartsWith("[guard]") && l.Contains("'picture'"));
        // Leave removes the mark, but the part stays tripped for this guard; only Forgive clears
        // it, and then a later guard finds nothing.
        guard.Leave("picture");
        Assert.True(guard.Tripped("picture"));
        Assert.False(File.Exists(Path.Combine(folder, "starting-picture.mark")));
        guard.Enter("picture");
        guard.Forgive("picture");
        Assert.False(guard.Tripped("picture"));
        Assert.False(new CrashGuard(folder, said.Add, "picture").Tripped("picture"));
    }

    [Fact]
    public void ASecondRealCopyStepsAsideWhileTheLockIsHeld()
    {
        // Holding running.lock unshared stands in for a running copy. Main then returns 0 and logs
        // why, and the log is read with ReadWrite sharing so it can be read while still open.
        using var held = new FileStream(Path.Combine(AppPaths.Data, "running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            Environment.SetEnvironmentVariable("GALVINEX_FAKE_MAC", "1");
            Assert.Equal(0, Program.Main([]));
            using var reader = new StreamReader(new FileStream(AppPaths.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            Assert.Contains("another copy is already running", reader.ReadToEnd());
        }
        finally
        {
            Environment.SetEnvironmentVariable("GALVINEX_FAKE_MAC", null);
            // Main sets the language, so the default is put back.
            Lang.Init("ru", null);
        }
    }
}
