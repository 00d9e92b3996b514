/*
 * FakePhone decodes reports under one lock and updates the pointer, taps, typed text, language,
 * page and scroll, bumping Version on each change. It raises Changed after the lock is released.
 * SimulatedPeripheral accepts a report only while it is listening: Start has run, the phone is not
 * away, the radio reports Ready and the connect delay has passed. It then records the report with
 * a timestamp and hands it to the FakePhone, if it has one. Send returns false until Start has
 * been called.
 */
using System.Diagnostics;
using Galvinex.Core.Hid;

namespace Galvinex.Core.Demo;

public sealed class FakePhone
{
    /// <summary>
    /// Screen size in points; absolute coordinates from 0 to 32767 are scaled onto it.
    /// </summary>
    public const double WidthPt = 393, HeightPt = 852;

    private readonly object _gate = new();

    /// <summary>
    /// -1 makes the first absolute report always count as a move, even to (0, 0).
    /// </summary>
    private int _absX = -1, _absY = -1;
    /// <summary>
    /// Usages held in the previous keyboard report, so only newly pressed keys act.
    /// </summary>
    private byte[] _keys = Array.Empty<byte>();
    private byte _modifiers;
    /// <summary>
    /// Consumer bits from the previous report, compared against the next report.
    /// </summary>
    private byte _consumer;
    /// <summary>
    /// Where the button went down, checked at release to tell a tap from a drag.
    /// </summary>
    private double _pressAtX, _pressAtY;

    public double PointerX { get; private set; } = WidthPt / 2;
    public double PointerY { get; private set; } = 426;
    public bool Pressed { get; private set; }
    public int Taps { get; private set; }
    public (double X, double Y) LastTap { get; private set; }
    public int HomePresses { get; private set; }
    public int LanguageSwitches { get; private set; }
    public int Language { get; private set; }
    public static readonly string[] Languages = { "EN", "UA", "RU" };
    public string Typed { get; private set; } = "";
    public bool ScreenKeyboard { get; private set; }
    public double Scroll { get; private set; }
    public int Page { get; private set; }                  // 0 = home, 1 = in a site
    /// <summary>
    /// The phone stops listening while it is not awake, like the real one.
    /// </summary>
    public bool IgnoresPointer { get; set; }
    /// <summary>
    /// Bumped on every visible change, so an observer can compare it to spot updates.
    /// </summary>
    public long Version { get; private set; }              // changes on anything
    public event Action? Changed;

    public void Report(byte id, byte[] p)
    {
        lock (_gate)
        {
            switch (id)
            {
                // Each case requires the full report length; a short payload matches no case and
                // is ignored.
                case HidPayload.Absolute when p.Length >= HidReports.AbsolutePointerReportLength:
                    Absolute(p[0], p[1] | (p[2] << 8), p[3] | (p[4] << 8)); break;
                case HidPayload.Mouse when p.Length >= HidReports.MouseReportLength:
                    // Casting to short restores the sign: bytes FF FF give -1, not 65535.
                    Relative((short)(p[1] | (p[2] << 8)), (short)(p[3] | (p[4] << 8))); break;
                case HidPayload.Keyboard when p.Length >= HidReports.KeyboardReportLength:
                    // Empty zero slots are removed, so the keys array holds only pressed usages.
                    Keyboard(p[0], p.AsSpan(2, 6).ToArray().Where(k => k != 0).ToArray()); break;
                case HidPayload.Consumer when p.Length >= HidReports.ConsumerReportLength:
                    Consumer(p[0]); break;
            }
        }
        // Raised outside the lock, so a handler runs without the lock held.
        Changed?.Invoke();
    }

    private void Absolute(byte buttons, int x, int y)
    {
        if (IgnoresPointer) return;
        // A move is applied only when the coordinates change. For example, x = 16384 maps to about
        // 196.5 points.
        if (x != _absX || y != _absY)
        {
            PointerX = x * WidthPt / HidDescriptors.AbsoluteMax;
            PointerY = y * HeightPt / HidDescriptors.AbsoluteMax;
            _absX = x; _absY = y;
            Version++;
        }
        // Only bit 0 counts as the pressing button.
        bool pressed = (buttons & 1) != 0;
        if (pressed && !Pressed)
        {
            Pressed = true;
            _pressAtX = PointerX;
            _pressAtY = PointerY;
            Version++;
        }
        else if (!pressed && Pressed)
        {
            Pressed = false;
            Version++;
            // It did not move, so it was a touch.
            double drift = PointerY - _pressAtY;
            // A release within 8 points of the press on both axes is a tap. A tap on the home page
            // between y = 120 and 700 opens page 1.
            if (Math.Abs(PointerX - _pressAtX) < 8 && Math.Abs(drift) < 8)
            {
                Taps++;
                LastTap = (PointerX, PointerY);
                if (Page == 0 && PointerY is > 120 and < 700) Page = 1;
            }
        }
    }

    private void Relative(int dx, int dy)
    {
        if (IgnoresPointer) return;
        // Zero motion returns early, so Version does not change.
        if (dx == 0 && dy == 0) return;
        double before = PointerY;
        // The pointer is clamped to the screen, so scroll only counts movement that actually
        // happened.
        PointerX = Math.Clamp(PointerX + Points(dx), 0, WidthPt);
        PointerY = Math.Clamp(PointerY + Points(dy), 0, HeightPt);
        // A drag over a page is a scroll.
        if (Pressed) Scroll += PointerY - before;
        Version++;
    }

    /// <summary>
    /// How far a relative report of so many units moves the pointer, in points:
    /// a curve through fixed levels, and past the last level in proportion to it.
    /// </summary>
    private static double Points(int units)
    {
        // Linear interpolation between neighbouring curve points, with the sign restored
        // afterwards. For example, 7 units falls between (6, 3.0) and (8, 4.7), giving 3.85. Zero
        // gives 0.
        int m = Math.Abs(units);
        (double Units, double Points)[] curve =
        {
            (0, 0), (1, .3), (2, .6), (3, 1.1), (4, 1.6), (5, 2.3), (6, 3.0),
            (8, 4.7), (10, 6.9), (12, 9.3), (16, 15.4), (20, 23.0),
            (28, 42.7), (40, 84.0),
        };
        for (int i = 1; i < curve.Length; i++)
        {
            if (m <= curve[i].Units)
            {
                var (u0, p0) = curve[i - 1];
                var (u1, p1) = curve[i];
                return Math.Sign(units) * (p0 + (p1 - p0) * (m - u0) / (u1 - u0));
            }
        }
        // Past 40 units the last level's ratio is kept: 80 units gives 168 points.
        return Math.Sign(units) * 84.0 * m / 40.0;
    }

    private void Keyboard(byte modifiers, byte[] keys)
    {
        // Each mask pairs a bit in the low nibble with its match in the high nibble. Bits 0x22
        // make letters upper case.
        bool control = (modifiers & 0x11) != 0;
        bool gui = (modifiers & 0x88) != 0;
        bool shift = (modifiers & 0x22) != 0;

        foreach (var k in keys)
        {
            // A key already held in the previous report is skipped, so holding a key does not
            // repeat it.
            if (_keys.Contains(k)) continue;
            if (control && k == 0x2C)                     // Control+Space: switch language
            {
                LanguageSwitches++;
                // Cycles through Languages and wraps from the last back to index 0.
                Language = (Language + 1) % Languages.Length;
            }
            else if (gui && k == 0x0B)                    // Cmd+H: home
            {
                GoHome();
            }
            else if (!control && !gui)
            {
                // 0x2A deletes the last character and does nothing on empty text. 0x04 to 0x1D
                // give letters, so 0x0B gives 'h'. 0x1E to 0x26 give '1' to '9', and 0x27 gives
                // '0'. Other usages add nothing.
                if (k == 0x2A) { if (Typed.Length > 0) Typed = Typed[..^1]; }
                else if (k == 0x2C) Typed += " ";
                else if (k is >= 0x04 and <= 0x1D) Typed += (char)((shift ? 'A' : 'a') + k - 0x04);
                else if (k is >= 0x1E and <= 0x26) Typed += (char)('1' + k - 0x1E);
                else if (k == 0x27) Typed += "0";
                // Only the last 40 characters are kept.
                if (Typed.Length > 40) Typed = Typed[^40..];
            }
            // Version is bumped for every new key, even one that changed nothing.
            Version++;
        }
        // Replaced even with an empty array, so a release report clears what is held.
        _keys = keys;
        _modifiers = modifiers;
    }

    private void Consumer(byte keys)
    {
        // These are the bits set now that were clear before, so the actions fire once per press.
        // For example, 0x00 followed by 0x05 both goes home and toggles the screen keyboard.
        byte ended = (byte)(keys & ~_consumer);
        _consumer = keys;
        if ((ended & HidDescriptors.ConsumerMenu) != 0) GoHome();
        if ((ended & HidDescriptors.ConsumerEject) != 0)
        {
            ScreenKeyboard = !ScreenKeyboard;
            Version++;
        }
    }

    /// <summary>
    /// Counts the press and returns to page 0 with the scroll reset.
    /// </summary>
    private void GoHome()
    {
        HomePresses++;
        Page = 0;
        Scroll = 0;
        Version++;
    }

    /// <summary>
    /// Held modifiers, the number of held keys, and the consumer bits, read together under the
    /// lock.
    /// </summary>
    public (byte Modifiers, int Keys, byte Consumer) Held
    {
        get { lock (_gate) return (_modifiers, _keys.Length, _consumer); }
    }
}

/// <summary>
/// A peripheral with no radio underneath.
///
/// It reports nothing until started, so the state the program has to start
/// from is under a test, not only the happy path.
/// </summary>
public sealed class SimulatedPeripheral : IHidPeripheral
{
    /// <summary>
    /// One clock serves both the start time and the timestamps on sent reports.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Every accepted report, guarded by locking the list itself.
    /// </summary>
    private readonly List<(long At, byte Id, byte[] Data)> _sent = new();
    private readonly FakePhone? _phone;
    /// <summary>
    /// A negative delay means the peripheral never listens.
    /// </summary>
    private readonly int _connectAfterMs;
    /// <summary>
    /// Volatile, so a Dispose on another thread is seen by readers of Listening.
    /// </summary>
    private volatile bool _started;
    private long _startedAt;

    /// <summary>What it reports once started; Unknown before.</summary>
    public RadioState RadioToReport { get; set; } = RadioState.Ready;

    public SimulatedPeripheral(FakePhone? phone = null, int connectAfterMs = 0)
    {
        _phone = phone;
        _connectAfterMs = connectAfterMs;
    }

    /// <summary>The phone asleep or moved away.</summary>
    public bool PhoneAway { get; set; }

    /// <summary>Only keyboard and mouse reports reach the phone.</summary>
    public bool BasicOnly { get; set; }

    /// <summary>Simulate the radio refusing to start.</summary>
    public bool StartFails { get; set; }

    public void Start()
    {
        // Throws before anything changes, so Radio stays Unknown.
        if (StartFails) throw new InvalidOperationException("simulated failure");
        _startedAt = _clock.ElapsedMilliseconds;
        _started = true;
        Log?.Invoke("[sim  ] simulated Bluetooth started");
    }

    /// <summary>
    /// Example: with connectAfterMs = 500, Send returns false and the subscriber counts stay 0
    /// until 500 ms after Start.
    /// </summary>
    private bool Listening => _started && !PhoneAway && RadioToReport == RadioState.Ready
                              && _connectAfterMs >= 0
                              && _clock.ElapsedMilliseconds - _startedAt >= _connectAfterMs;

    /// <summary>
    /// Unknown until Start, then RadioToReport; Dispose returns it to Unknown.
    /// </summary>
    public RadioState Radio => _started ? RadioToReport : RadioState.Unknown;

    /// <summary>
    /// Ignores PhoneAway and the connect delay, unlike Listening.
    /// </summary>
    public bool Advertising => _started && RadioToReport == RadioState.Ready;
    public string? Problem => null;
    /// <summary>
    /// Each subscriber count is 0 or 1, following Listening.
    /// </summary>
    public int KeyboardSubscribers => Listening ? 1 : 0;
    public int MouseSubscribers => Listening ? 1 : 0;
    public bool PhoneAsleep { get; set; }

    public int AbsoluteSubscribers => Listening && !BasicOnly ? 1 : 0;
    public int ConsumerSubscribers => Listening && !BasicOnly ? 1 : 0;

    public bool Send(byte reportId, byte[] payload)
    {
        if (!Listening) return false;
        // With BasicOnly set, absolute and consumer reports are refused even while listening.
        if (BasicOnly && reportId is HidPayload.Absolute or HidPayload.Consumer) return false;
        lock (_sent) _sent.Add((_clock.ElapsedMilliseconds, reportId, payload));
        // The report is recorded first, then the phone reacts on the sender's thread.
        _phone?.Report(reportId, payload);
        return true;
    }

    /// <summary>
    /// A copy, so it can be read while sending goes on.
    /// </summary>
    public (long At, byte Id, byte[] Data)[] Sent()
    {
        lock (_sent) return _sent.ToArray();
    }

    public void Forget() { lock (_sent) _sent.Clear(); }
    public event Action<string>? Log;
    /// <summary>
    /// Stops listening; the sent list is kept until Forget.
    /// </summary>
    public void Dispose() => _started = false;
}
