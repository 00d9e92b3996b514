/*
 * Settings reads "key = value" lines once, at construction, keeping only keys listed in Keys.
 * Properties read through Get and write through Set, both under one lock. Set returns early on an
 * unchanged value. Otherwise it rewrites the whole file, in the order of Keys. A failed read or
 * write is logged and the values stay in memory. ReadProgramLanguage reads that one key without
 * building a Settings.
 */
using System.Globalization;

namespace Galvinex.Core.App;

/// <summary>
/// What this program keeps between runs, as "key = value" lines.
///
/// Two writes of the same value do nothing at all, which a caller may repeat
/// with nothing noticing; one that cannot be kept is said once and otherwise
/// changes nothing: the setting lives for the run.
/// </summary>
public sealed class Settings
{
    private const string KeepAwakeKey = "keep-awake";
    private const string WindowKey = "window";
    private const string PictureShapeKey = "picture-shape";
    private const string LanguageKey = "phone-language-follows-mac";
    private const string ScrollKey = "scroll-speed";
    private const string PairedKey = "phone-was-connected";
    private const string InputSourceKey = "phone-input-source";
    private const string KnownPhonesKey = "known-phones";
    /// <summary>
    /// The cap used by both KnownPhones and RememberPhone.
    /// </summary>
    public const int MostKnownPhones = 3;

    private const string ProgramLanguageKey = "program-language";
    private const string CallBackKey = "call-phone-back";

    private const string SoundKey = "phone-sound";

    private readonly string? _file;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Keys match by exact case.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public Settings(string? file, Action<string> log)
    {
        _file = file;
        _log = log;
        try
        {
            // A null file keeps settings in memory only; Write also returns at once.
            if (file is null || !File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                // The split happens at the first '=' only, so "window = 10,20,800,600" gives the
                // key "window" and the value "10,20,800,600". A later line with the same key wins.
                // Unknown keys are dropped and gone from the file at the next write.
                string[] parts = line.Split('=', 2);
                if (parts.Length == 2 && Keys.Contains(parts[0].Trim()))
                {
                    _values[parts[0].Trim()] = parts[1].Trim();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No settings is the same as none: the defaults stand.
            _log($"[settings] could not read {Path.GetFileName(file)}: {ex.Message}; using the defaults");
        }
    }

    /// <summary>
    /// The interface's language.
    ///
    /// <c>"auto"</c> stands for following the Mac, before this was ever set
    /// on this machine, and also for a value this build does not know.
    /// </summary>
    public string ProgramLanguage
    {
        // A null from Lang.Known becomes "auto", both when reading and when storing.
        get => Lang.Known(Get(ProgramLanguageKey)) ?? "auto";
        set => Set(ProgramLanguageKey, Lang.Known(value) ?? "auto");
    }

    /// <summary>
    /// The interface's language as a settings file holds it, read before any
    /// <see cref="Settings"/> is opened.
    /// </summary>
    public static string ReadProgramLanguage(string? file)
    {
        try
        {
            // A missing file, a missing key or a read failure all give "auto". Here the first
            // matching line wins.
            if (file is null || !File.Exists(file)) return "auto";
            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Split('=', 2);
                if (parts.Length == 2 && parts[0].Trim() == ProgramLanguageKey)
                {
                    return Lang.Known(parts[1].Trim()) ?? "auto";
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return "auto";
    }

    public bool KeepAwake
    {
        // Anything but "off", including no value, reads as on.
        get => Get(KeepAwakeKey) != "off";
        set => Set(KeepAwakeKey, value ? "on" : "off");
    }

    /// <summary>
    /// Whether the phone's language follows the Mac's. Off until set on.
    /// </summary>
    public bool PhoneLanguageFollowsMac
    {
        // Only exactly "on" reads as true.
        get => Get(LanguageKey) == "on";
        set => Set(LanguageKey, value ? "on" : "off");
    }

    /// <summary>
    /// Whether this program calls a lost phone back. On unless set off.
    /// </summary>
    public bool CallPhoneBack
    {
        // There is no setter; only a value already in the file can turn this off.
        get => Get(CallBackKey) != "off";
    }

    /// <summary>
    /// Whether phone sound is wanted at all. On unless set off.
    /// </summary>
    public bool PhoneSound
    {
        get => Get(SoundKey) != "off";
    }

    /// <summary>
    /// How far each scroll wheel click carries, as a multiple; 1 unless a
    /// value between 0.3 and 3 was kept.
    /// </summary>
    public double ScrollSpeed
    {
        // A value that does not parse, or lies outside the range, gives 1.0, so a stored "5" reads
        // as 1.0. The setter clamps instead: 5 is stored as "3.00" and 0.333 as "0.33".
        get => double.TryParse(Get(ScrollKey), NumberStyles.Float, CultureInfo.InvariantCulture, out var speed)
               && speed is >= 0.3 and <= 3.0 ? speed : 1.0;
        set => Set(ScrollKey, Math.Clamp(value, 0.3, 3.0).ToString("0.00", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Exactly what this program last kept as the phone's input source.
    /// </summary>
    public string PhoneInputSource
    {
        get => Get(InputSourceKey) ?? "";
        // Newlines and '=' become spaces, keeping the value on a single line.
        set => Set(InputSourceKey, value.Replace('\n', ' ').Replace('=', ' '));
    }

    /// <summary>Whether the last connection this was started with reached the phone.</summary>
    public bool PhoneWasConnected
    {
        // Only "yes" reads as true.
        get => Get(PairedKey) == "yes";
        set => Set(PairedKey, value ? "yes" : "no");
    }

    /// <summary>
    /// Identifiers of phones this program once opened with this machine, newest first, and at most three.
    /// </summary>
    public IReadOnlyList<string> KnownPhones =>
        (Get(KnownPhonesKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(id => Guid.TryParse(id, out _)).Take(MostKnownPhones).ToArray();

    /// <summary>Put a phone first among the known, letting the oldest out.</summary>
    public void RememberPhone(string id)
    {
        // A non-GUID id is ignored. The new id goes first, any earlier copy is removed ignoring
        // case, and the list is cut to three. For example, [A, B, C] with B gives [B, A, C]; with
        // D it gives [D, A, B].
        if (!Guid.TryParse(id, out _)) return;
        Set(KnownPhonesKey, string.Join(',', new[] { id }
                .Concat(KnownPhones.Where(known => !string.Equals(known, id, StringComparison.OrdinalIgnoreCase))).Take(MostKnownPhones)));
    }

    /// <summary>
    /// <c>width x height</c> in pixels, or (0, 0) where nothing usable was kept.
    /// </summary>
    public (int Width, int Height) PictureShape
    {
        get
        {
            // "1280x720" gives (1280, 720). "10x720" gives (0, 0), as does any separator other
            // than a lowercase x.
            string[] parts = (Get(PictureShapeKey) ?? "").Split('x');
            return parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int width)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int height)
                && width is >= 16 and <= 20000 && height is >= 16 and <= 20000
                    ? (width, height) : (0, 0);
        }
        // The setter stores any size; the range is checked only when reading.
        set => Set(PictureShapeKey, FormattableString.Invariant($"{value.Width}x{value.Height}"));
    }

    /// <summary>Where the window was and how big it was, if a run before this one left it anywhere.</summary>
    public bool TryGetWindow(out int x, out int y, out int width, out int height)
    {
        // The outputs are zeroed first, so they are defined even when the method returns false.
        x = y = width = height = 0;
        string[] parts = (Get(WindowKey) ?? "").Split(',');
        if (parts.Length != 4) return false;
        var ints = new int[4];
        for (int i = 0; i < 4; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out ints[i])) return false;
        }
        // A width under 150 or a height under 200 is refused; x and y may be anything, negatives
        // included.
        if (ints[2] < 150 || ints[3] < 200) return false;
        (x, y, width, height) = (ints[0], ints[1], ints[2], ints[3]);
        return true;
    }

    public void SetWindow(int x, int y, int width, int height)
    {
        Set(WindowKey, FormattableString.Invariant($"{x},{y},{width},{height}"));
    }

    private string? Get(string key)
    {
        lock (_gate) return _values.TryGetValue(key, out string? value) ? value : null;
    }

    private void Set(string key, string value)
    {
        lock (_gate)
        {
            // An unchanged value returns here, with no disk write.
            if (_values.TryGetValue(key, out string? current) && current == value) return;
            _values[key] = value;
            // Written under the lock, so two changes cannot interleave their file writes.
            Write();
        }
    }

    private void Write()
    {
        if (_file is null) return;
        try
        {
            // Replaces the whole file, writing only keys that hold a value, in the order of Keys.
            File.WriteAllLines(_file, Keys.Where(_values.ContainsKey).Select(key => key + "=" + _values[key]));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log("[settings] could not write " + Path.GetFileName(_file) + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The list serves as both the filter on load and the write order. A key missing from it would
    /// be dropped on load and never written.
    /// </summary>
    private static readonly string[] Keys =
    {
        KeepAwakeKey, WindowKey, PictureShapeKey, LanguageKey, ScrollKey, PairedKey, InputSourceKey, KnownPhonesKey,
        CallBackKey, SoundKey, ProgramLanguageKey,
    };
}
