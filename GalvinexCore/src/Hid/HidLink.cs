/*
 * Queues a window's keyboard, media-key and pointer input for a Bluetooth HID peripheral and sends
 * it from one background pump. Callers on any thread change shared state under _gate, enqueue Op
 * records and call Wake, which releases the semaphore the pump waits on. Each round the pump runs
 * queued ops first. After that it sends drag steps while a press is held, or scroll before hover
 * when none is. A supervisor task starts the peripheral and publishes it through _peripheral;
 * while that field is null, the pump drops all queued and pending work. Start must be called
 * before anything is sent, and DisposeAsync stops both tasks and then sends release reports
 * directly.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Galvinex.Core.Hid;

/// <summary>
/// HidLink drives the Bluetooth HID session with the iPhone. One background pump sends the
/// queued keyboard, consumer and pointer reports, at least 15 ms apart.
/// <para>
/// Hovering and the press itself use absolute digitizer coordinates (0..32767 per axis). While
/// a press is held, drags, scrolls and the home swipe move the finger in relative steps. Each
/// step's size is converted to points on the iPhone's screen with <see cref="DragTable"/>, and
/// the link keeps an estimate of where the finger is from the steps it has sent.
/// </para>
/// </summary>
public sealed class HidLink : IAsyncDisposable
{
    /// <summary>
    /// Every path that sends a report first waits in WaitForReportSlotAsync until this many
    /// milliseconds have passed since _lastReportAt.
    /// </summary>
    const int MinReportIntervalMs = 15;
    /// <summary>
    /// Wait after the last absolute position change before the press report, used when the
    /// pointer's position was known.
    /// </summary>
    const int SettleMs = 100;
    /// <summary>
    /// Used instead of SettleMs when no absolute position has been sent yet (_absX below zero) or
    /// relative steps followed the last one.
    /// </summary>
    const int SettleAfterUnknownMs = 200;
    /// <summary>
    /// Shortest hold of a press: LiftAsync waits until _pressedAt plus this. The keyboard paths
    /// also hold H or Space this long before releasing it.
    /// </summary>
    const int MinPressMs = 60;
    /// <summary>
    /// Pause after the press report before PressAtAsync returns and the next step may move the
    /// finger.
    /// </summary>
    const int AfterPressMs = 20;

    /// <summary>
    /// How long a scroll rests before it lets go to take a new grip, and how long it waits
    /// with nothing left to scroll before it lifts.
    /// </summary>
    const int ScrollRestMs = 150;
    /// <summary>
    /// Each scroll step covers this share of what is left, clamped between ScrollTailStepPt and
    /// ScrollMaxStepPt. For example, 200 pt left gives a 24 pt step, and 500 pt gives 60, clamped
    /// to 30.
    /// </summary>
    const double ScrollShare = 0.12;
    /// <summary>
    /// Also the largest step of the home swipe.
    /// </summary>
    const double ScrollMaxStepPt = 30;
    /// <summary>
    /// With this many points or fewer left, scroll steps drop to ScrollTailStepPt. A regrip also
    /// happens only when more than this remains.
    /// </summary>
    const double ScrollTailPt = 60;
    /// <summary>
    /// 2.3 pt is the table's five-unit row, so every full tail step sends five report units.
    /// </summary>
    const double ScrollTailStepPt = 2.3;

    /// <summary>The surface's width in points; its height is the screen's aspect ratio times it.</summary>
    const double ScreenWidthPt = 393;

    /// <summary>
    /// How long one <see cref="KeepAwake"/>(true) keeps the keep-awake option on. The window
    /// grants it again while the option is set, so a window that goes away simply stops
    /// extending it.
    /// </summary>
    const int KeepAwakeLeaseMs = 30_000;

    /// <summary>
    /// How long the language switcher stays open (Control held) after the last step of a walk.
    /// </summary>
    const int LanguageHoldMs = 1500;

    readonly Action<string> _log;
    /// <summary>
    /// The peripheral object itself. _peripheral is set to this same object only after Start on it
    /// succeeded, and the pump treats a null _peripheral as Bluetooth not running.
    /// </summary>
    readonly IHidPeripheral _device;
    /// <summary>
    /// Read on every ToPoints call: the phone screen's height over its width, which scales the y
    /// axis.
    /// </summary>
    readonly Func<double> _screenAspect;
    volatile IHidPeripheral? _peripheral;
    /// <summary>
    /// Last start failure, cleared by a successful start. GetStatus shows it while nothing is
    /// subscribed.
    /// </summary>
    volatile string? _error;
    /// <summary>
    /// Set by RetryStart on the window's thread and consumed by the supervisor's next round.
    /// </summary>
    volatile bool _retryStart;
    Task? _pump;
    Task? _supervisor;
    /// <summary>
    /// Set through Interlocked.Exchange so the body of DisposeAsync runs once.
    /// </summary>
    int _disposed;

    /// <summary>
    /// Guards the state shared between the window's calls and the pump: held keys and modifiers,
    /// hover, drag and scroll requests, and the language walk. The press and position fields below
    /// are changed by the pump without it.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Maximum count one: any number of Wake calls made before the pump waits collapse into a
    /// single wake, and the pump drains all ready work each time it wakes.
    /// </summary>
    readonly SemaphoreSlim _signal = new(0, 1);
    /// <summary>
    /// Ops run one at a time in arrival order. Every enqueue happens under _gate, so the reports of
    /// one multi-report sequence are not interleaved with another caller's.
    /// </summary>
    readonly ConcurrentQueue<Op> _ordered = new();

    /// <summary>
    /// Keys and modifiers being held by this program's own signals: every keyboard report
    /// carries all of them.
    /// </summary>
    readonly HashSet<byte> _pressedKeys = new();
    /// <summary>
    /// One bit per modifier usage: Key maps usage 0xE0 + n to bit n, so 0xE3 sets bit 3.
    /// </summary>
    KeyModifiers _modifiers;
    readonly CancellationTokenSource _stop = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Last absolute position sent. -1 means none yet, which makes the next press use the longer
    /// settle. It is reset when the phone starts listening on the absolute report.
    /// </summary>
    int _absX = -1;
    int _absY = -1;
    /// <summary>
    /// Hover and drag requests keep only the newest coordinates until the pump takes them.
    /// </summary>
    bool _hoverDirty;
    bool _dragDirty;
    int _hoverX;
    int _hoverY;
    int _dragX;
    int _dragY;
    /// <summary>
    /// Points still to scroll, positive downward. ScrollAt adds to it and clamps to ±3000, and
    /// ScrollAsync takes it under the lock.
    /// </summary>
    double _scrollBacklogPt;
    int _scrollX;
    int _scrollY;
    /// <summary>
    /// Starts far in the past so a wait measured from it is already over.
    /// </summary>
    long _lastAbsoluteMoveAt = -10_000;
    /// <summary>
    /// True once a relative step with motion went out after the last absolute report. The pointer
    /// may then no longer be at _absX/_absY.
    /// </summary>
    bool _relativeSinceAbsolute;

    /// <summary>
    /// Whether the pump holds the finger down. It decides between drag steps and scroll or hover in
    /// DoNextAsync.
    /// </summary>
    bool _pressed;
    int _pressX;
    int _pressY;
    /// <summary>
    /// Clock time of the press report; LiftAsync measures the MinPressMs hold from it.
    /// </summary>
    long _pressedAt;

    /// <summary>
    /// Where the finger is believed to be, in points of the iPhone's screen: set at each press
    /// and moved by every relative step as sent.
    /// </summary>
    double _estimateXPt;
    double _estimateYPt;
    /// <summary>
    /// Absolute-report subscriber count seen in the last round. A change from zero to some resets
    /// the position and press state.
    /// </summary>
    int _absoluteListeners;
    /// <summary>
    /// Time of the last report of any kind, used for report spacing and for the keep-awake quiet
    /// check.
    /// </summary>
    long _lastReportAt = -10_000;

    /// <summary>
    /// When the keep-awake option's lease runs out, in the clock's milliseconds; zero is no lease.
    /// </summary>
    long _keepAwakeUntil;
    /// <summary>
    /// Quiet time before a keep-awake nudge; it can be set from within the assembly.
    /// </summary>
    internal int KeepAwakeQuietMs { get; set; } = 20_000;

    /// <summary>
    /// One-shot timer that ends a language walk after LanguageHoldMs. Each step rearms it, and
    /// ending the walk stops it.
    /// </summary>
    readonly Timer _languageTimer;
    bool _languageHold;
    int _languageSteps;
    /// <summary>
    /// Deadline checked by the timer callback, so a late callback from an earlier arming does not
    /// end a walk that was extended since.
    /// </summary>
    long _languageHoldUntil;
    /// <summary>
    /// Reason given at a walk's first step, logged when the walk ends.
    /// </summary>
    string _languageWhy = string.Empty;

    /// <summary>
    /// Uses Interlocked.Read because KeepAwake writes the 64-bit deadline from the window's thread.
    /// </summary>
    bool KeepingAwake => Interlocked.Read(ref _keepAwakeUntil) > _clock.ElapsedMilliseconds;

    /// <summary>
    /// Raised on the pump's thread after each keep-awake nudge; an exception from a handler is
    /// logged.
    /// </summary>
    public event Action? Nudged;

    /// <summary>
    /// When set, every report and pause queued by the keyboard paths is logged with a
    /// [trace] marker.
    /// </summary>
    public bool TraceQueue { get; set; }

    public HidLink(Action<string> log, IHidPeripheral device, Func<double> screenAspect) {
        _log = log;
        _device = device;
        _screenAspect = screenAspect;
        // The timer is created disarmed; LanguageStep arms it.
        _languageTimer = new Timer(_ => LanguageHoldTimedOut(), null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Begins working in the background: a task that sends whatever is queued for the
    /// Bluetooth link, and one that starts the peripheral.
    /// </summary>
    public void Start() {
        // Both tasks share _stop's token; DisposeAsync cancels it and waits for them.
        _pump = Task.Run(() => PumpAsync(_stop.Token));
        _supervisor = Task.Run(() => SuperviseAsync(_stop.Token));
    }

    /// <summary>
    /// Where the cursor has been left over the picture, in digitizer coordinates (0..32767);
    /// hovering does not press.
    /// </summary>
    public void Hover(int x, int y) {
        lock (_gate) {
            // Any pointer input ends a running language walk first, so Control is released before
            // the move goes out.
            EndLanguageHoldLocked("the pointer was moved");
            _hoverX = x;
            _hoverY = y;
            _hoverDirty = true;
        }

        Wake();
    }

    /// <summary>Presses the finger down at this point of the picture.</summary>
    public void PointDown(int x, int y) {
        lock (_gate) {
            var wasHolding = _languageHold;
            EndLanguageHoldLocked("the picture was pressed");
            // Pending hover and drag marks are cleared so neither is sent after this press. The
            // press itself runs in queue order with the keys.
            _hoverDirty = false;
            _dragDirty = false;
            _ordered.Enqueue(new Op(OpKind.PointDown, X: x, Y: y));
            if (wasHolding)
                TraceQueued("point down (the owner's own, after the release)");
        }

        Wake();
    }

    /// <summary>
    /// While a press is held, the finger is moved towards this point in relative steps.
    /// </summary>
    public void DragTo(int x, int y) {
        // Only records the newest target. While a press is held, DragStepAsync walks the finger
        // towards it; without a press the mark waits until PointDown or a lift clears it.
        lock (_gate) {
            EndLanguageHoldLocked("the picture was dragged");
            _dragX = x;
            _dragY = y;
            _dragDirty = true;
        }

        Wake();
    }

    /// <summary>
    /// Lifts the finger; a drag target not yet reached is walked to first.
    /// </summary>
    public void PointUp() {
        lock (_gate) {
            EndLanguageHoldLocked("the picture was pressed");
            // Wheel = 1 carries the unreached drag target to ExecuteAsync, which walks there
            // before lifting. Clearing _dragDirty stops DragStepAsync from also chasing it.
            _ordered.Enqueue(_dragDirty
                ? new Op(OpKind.PointUp, Wheel: 1, X: _dragX, Y: _dragY)
                : new Op(OpKind.PointUp));
            _dragDirty = false;
        }

        Wake();
    }

    /// <summary>Points to scroll at (x, y): positive moves the finger downward.</summary>
    public void ScrollAt(int x, int y, double points) {
        // Zero is ignored before the lock, so it neither ends a language walk nor wakes the pump.
        if (points == 0)
            return;

        lock (_gate) {
            EndLanguageHoldLocked("the picture was scrolled");
            _scrollX = x;
            _scrollY = y;
            // New input keeps adding while a scroll runs. The clamp bounds how long a burst of
            // wheel input can keep the finger scrolling.
            _scrollBacklogPt = Math.Clamp(_scrollBacklogPt + points, -3000, 3000);
        }

        Wake();
    }

    /// <summary>
    /// The keep-awake option: while its lease runs, the link nudges the iPhone's pointer one
    /// unit right and back whenever no report has gone for <see cref="KeepAwakeQuietMs"/>.
    /// Switching the option on grants a lease at once.
    /// </summary>
    public void KeepAwake(bool on) {
        var now = _clock.ElapsedMilliseconds;
        // Exchange returns the previous deadline, and before > now tells whether a lease was still
        // running. The line is logged only on a real switch, so renewing a running lease logs
        // nothing.
        var before = Interlocked.Exchange(ref _keepAwakeUntil, on ? now + KeepAwakeLeaseMs : 0);
        if (on != before > now)
            _log(on
                ? "[awake] keeping the iPhone's screen awake: switched on from the window"
                : "[awake] keeping the iPhone's screen awake: switched off (the tick was removed or the window was closed)");
    }

    public void Key(byte usage, bool down) {
        lock (_gate) {
            var wasHolding = _languageHold;
            EndLanguageHoldLocked("a key was pressed or let go");
            // Usages 0xE0..0xE7 become modifier bits; every other usage goes into the held set.
            if (usage is >= 0xE0 and <= 0xE7) {
                var modifier = (KeyModifiers)(1 << (usage - 0xE0));
                if (down)
                    _modifiers |= modifier;
                else
                    _modifiers &= ~modifier;
            } else if (down) {
                _pressedKeys.Add(usage);
            } else {
                _pressedKeys.Remove(usage);
            }

            if (wasHolding)
                TraceQueued($"keys {(byte)_modifiers:X2} [{string.Join(' ', _pressedKeys.Take(6).Select(key => key.ToString("X2")))}] (the owner's own, after the release)");

            // Each report carries every held key, but only six fit. Which six go is decided by the
            // set's enumeration order.
            _ordered.Enqueue(new Op(OpKind.Keyboard, _modifiers, _pressedKeys.Take(6).ToArray()));
        }

        Wake();
    }

    /// <summary>
    /// Forgets all held and pending state at once, then queues one op that sends empty reports and
    /// lifts any press. Ops queued earlier still run first.
    /// </summary>
    public void ReleaseAll() {
        lock (_gate) {
            _pressedKeys.Clear();
            _modifiers = KeyModifiers.None;
            EndLanguageHoldLocked("everything was let go");
            _hoverDirty = _dragDirty = false;
            _scrollBacklogPt = 0;
            _ordered.Enqueue(new Op(OpKind.ReleaseAll));
        }

        Wake();
    }

    /// <summary>
    /// «Home»: the Consumer-page Home key when the iPhone listens on that page, otherwise
    /// <see cref="HomeByKeyboard"/>.
    /// </summary>
    public void Home() {
        // The volatile field is read once, so the check and the call see the same peripheral.
        IHidPeripheral? p = _peripheral;
        if (p is { ConsumerSubscribers: > 0 }) {
            ConsumerKey(HidDescriptors.ConsumerMenu);
            return;
        }

        HomeByKeyboard();
    }

    /// <summary>
    /// A press of Command + H; the keys held before are sent again afterwards.
    /// </summary>
    public void HomeByKeyboard() {
        lock (_gate) {
            var wasHolding = _languageHold;
            EndLanguageHoldLocked("«Домой» was pressed");
            if (wasHolding)
                TraceQueued("home (the owner's own, after the release)");

            // Sequence: Command alone, Command + H held MinPressMs, Command alone, then the keys
            // held before. The 30 ms delays keep each change beyond the report interval.
            _ordered.Enqueue(new Op(OpKind.Keyboard, KeyModifiers.LeftGui));
            _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: 30));
            _ordered.Enqueue(new Op(OpKind.Keyboard, KeyModifiers.LeftGui, new byte[] { 0x0B }));
            _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: MinPressMs));
            _ordered.Enqueue(new Op(OpKind.Keyboard, KeyModifiers.LeftGui));
            _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: 30));
            _ordered.Enqueue(new Op(OpKind.Keyboard, _modifiers, _pressedKeys.Take(6).ToArray()));
        }

        Wake();
    }

    /// <summary>
    /// One language switch: Control + Space. Keys held by this program are let go before it and
    /// pressed again after it; <paramref name="pauseAfterMs"/> of silence follows the switch.
    /// </summary>
    public void SwitchLanguage(int pauseAfterMs) {
        lock (_gate) {
            EndLanguageHoldLocked("another language switch was due");
            // Held keys would join Control + Space into another chord, so they are released first
            // and restored after the pause.
            var holding = _modifiers != KeyModifiers.None || _pressedKeys.Count > 0;
            if (holding) {
                QueueKeyboard(KeyModifiers.None);
                _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: 30));
            }

            // Control goes down alone, then Space is pressed with it, then released, and Control
            // last.
            QueueKeyboard(KeyModifiers.LeftControl);
            _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: 30));
            QueueKeyboard(KeyModifiers.LeftControl, 0x2C);
            _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: MinPressMs));
            QueueKeyboard(KeyModifiers.LeftControl);
            _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: 30));
            QueueKeyboard(KeyModifiers.None);
            if (pauseAfterMs > 0) {
                TraceQueued($"pause {pauseAfterMs}");
                _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: pauseAfterMs));
            }

            if (holding)
                QueueKeyboard(_modifiers, _pressedKeys.Take(6).ToArray());
        }

        Wake();
    }

    /// <summary>Puts one keyboard report in the queue and traces it.</summary>
    void QueueKeyboard(KeyModifiers modifiers, params byte[] usages) {
        TraceQueued($"report {(byte)modifiers:X2} [{string.Join(' ', usages.Select(usage => usage.ToString("X2")))}]");
        _ordered.Enqueue(new Op(OpKind.Keyboard, modifiers, usages));
    }

    /// <summary>
    /// One step of a language walk: Control stays held between steps, so the iPhone's switcher
    /// stays open, and each step presses Space once. The walk ends after
    /// <see cref="LanguageHoldMs"/> without another step, or at any other input. Returns how many
    /// steps the current walk has taken.
    /// </summary>
    public int LanguageStep(string why) {
        int steps;
        lock (_gate) {
            // The first step of a walk releases held keys and presses Control; later steps only
            // press and release Space while Control stays down.
            if (!_languageHold) {
                if (_modifiers != KeyModifiers.None || _pressedKeys.Count > 0) {
                    QueueKeyboard(KeyModifiers.None);
                    _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: 30));
                }

                QueueKeyboard(KeyModifiers.LeftControl);
                _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: 30));
                _languageHold = true;
                _languageSteps = 0;
                _languageWhy = why;
            }

            QueueKeyboard(KeyModifiers.LeftControl, 0x2C);
            _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: MinPressMs));
            QueueKeyboard(KeyModifiers.LeftControl);
            _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: 30));
            steps = ++_languageSteps;
            // Each step moves both the deadline and the timer LanguageHoldMs past this step.
            _languageHoldUntil = _clock.ElapsedMilliseconds + LanguageHoldMs;
            try {
                _languageTimer.Change(LanguageHoldMs, Timeout.Infinite);
            } catch (ObjectDisposedException) {
                EndLanguageHoldLocked("the program is closing");
            }
        }

        Wake();
        return steps;
    }

    public bool LanguageHoldActive {
        get {
            lock (_gate)
                return _languageHold;
        }
    }

    public void EndLanguageHold(string why) {
        lock (_gate)
            EndLanguageHoldLocked(why);

        Wake();
    }

    void LanguageHoldTimedOut() {
        lock (_gate) {
            // A callback arriving more than 50 ms before the current deadline belongs to an arming
            // that a later step replaced, so the walk keeps running.
            if (!_languageHold || _clock.ElapsedMilliseconds < _languageHoldUntil - 50)
                return;

            EndLanguageHoldLocked("the button was not pressed again for a second and a half");
        }

        Wake();
    }

    /// <summary>
    /// Lets go of Control after a language walk and sends the keys held by this program again.
    /// </summary>
    void EndLanguageHoldLocked(string why) {
        // Returns at once when no walk runs, so every input path calls it unconditionally. The
        // caller holds _gate.
        if (!_languageHold)
            return;

        _languageHold = false;
        StopLanguageTimer();
        // Re-sending the owner's keys without LeftControl is what releases Control after the walk.
        QueueKeyboard(_modifiers, _pressedKeys.Take(6).ToArray());
        _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: 30));
        _log($"[lang ] language switch sent to the phone ({_languageWhy}): {_languageSteps} step(s) in one go; ended because {why}");
    }

    void StopLanguageTimer() {
        try {
            _languageTimer.Change(Timeout.Infinite, Timeout.Infinite);
        } catch (ObjectDisposedException) { }
    }

    void TraceQueued(string what) {
        if (TraceQueue)
            _log("[trace] " + what);
    }

    /// <summary>
    /// «Home by swipe»: a press at the bottom centre of the surface, dragged up two fifths of
    /// its height, then lifted.
    /// </summary>
    public void HomeBySwipe() {
        lock (_gate) {
            EndLanguageHoldLocked("«Домой жестом» was pressed");
            _ordered.Enqueue(new Op(OpKind.HomeSwipe));
        }

        Wake();
    }

    public void ToggleScreenKeyboard() => ConsumerKey(HidDescriptors.ConsumerEject);

    /// <summary>
    /// A Consumer-page key: pressed, held for 50 ms, released.
    /// </summary>
    void ConsumerKey(byte key) {
        lock (_gate) {
            var wasHolding = _languageHold;
            EndLanguageHoldLocked("a button of the column was pressed");
            if (wasHolding)
                TraceQueued("consumer key (the owner's own, after the release)");

            // Press, a 50 ms delay op, then the zero report that releases every consumer key.
            _ordered.Enqueue(new Op(OpKind.Consumer, Consumer: key));
            _ordered.Enqueue(new Op(OpKind.Delay, DelayMs: MinReportIntervalMs + 35));
            _ordered.Enqueue(new Op(OpKind.Consumer));
        }

        Wake();
    }

    /// <summary>The link's state, read by the window's refresh.</summary>
    public HidStatus GetStatus() {
        // Runs on the window's thread and reads the peripheral's counters directly.
        RadioState radio = _device.Radio;
        IHidPeripheral? p = _peripheral;
        if (p == null)
            return new HidStatus(radio, false, false, 0, 0, false, false, KeepingAwake,
                _error ?? RadioProblem(radio));

        try {
            int mouse = p.MouseSubscribers;
            int keyboard = p.KeyboardSubscribers;
            int absolute = p.AbsoluteSubscribers;
            // An error is shown only while nothing is subscribed. The asleep flag counts only when
            // the mouse report has listeners.
            bool subscribed = mouse > 0 || keyboard > 0
                              || absolute > 0 || p.ConsumerSubscribers > 0;
            return new HidStatus(radio, p.Advertising, subscribed, mouse, keyboard,
                absolute > 0, p.PhoneAsleep && mouse > 0, KeepingAwake,
                subscribed ? null : _error ?? RadioProblem(radio));
        } catch (Exception ex) {
            // Any exception from the peripheral's counters becomes the status message.
            return new HidStatus(radio, false, false, 0, 0, false, false, KeepingAwake,
                ex.Message);
        }
    }

    /// <summary>What the window shows about the radio's state, if anything.</summary>
    public static string? RadioProblem(RadioState radio) => radio switch {
        RadioState.Off => Lang.T("Bluetooth на Mac выключен."),
        RadioState.NotAllowed => Lang.T("Mac не разрешил программе пользоваться Bluetooth."),
        RadioState.Unsupported => Lang.T("На этом Mac нет подходящего Bluetooth."),
        RadioState.Resetting => Lang.T("Bluetooth на Mac перезапускается."),
        RadioState.Failed => Lang.T("Не удалось включить управление по Bluetooth."),
        _ => null
    };

    /// <summary>
    /// The «Try again» button: the supervisor tries to start the peripheral once more if it
    /// is not running.
    /// </summary>
    public void RetryStart() => _retryStart = true;

    /// <summary>
    /// Asks the peripheral, when it can, to call the iPhone back.
    /// </summary>
    public void CallBackAgain() {
        (_peripheral as ICallsBack)?.CallBackAgain();
    }

    /// <summary>
    /// Starts the peripheral once at launch, then again only after RetryStart, polling every 500
    /// ms. A peripheral that is already published is never restarted here.
    /// </summary>
    async Task SuperviseAsync(CancellationToken cancellation) {
        var tried = false;
        while (!cancellation.IsCancellationRequested) {
            try {
                var peripheral = _peripheral;
                if (peripheral == null && (!tried || _retryStart)) {
                    tried = true;
                    _retryStart = false;
                    peripheral = StartPeripheral();
                    _peripheral = peripheral;
                }
            } catch (Exception ex) {
                _log($"[supervisor] {ex.Message}");
            }

            try { await Task.Delay(500, cancellation); }
            catch (OperationCanceledException) { break; }
        }
    }

    IHidPeripheral? StartPeripheral() {
        try {
            // On success the device itself becomes _peripheral. On failure the message is kept for
            // GetStatus, and null keeps the pump dropping work.
            _device.Start();
            _error = null;
            return _device;
        } catch (Exception ex) {
            _log($"[start] failed: {ex.GetType().Name}: {ex.Message}");
            _error = Lang.F("Не удалось включить управление по Bluetooth: {0}", ex.Message);
            return null;
        }
    }

    void Wake() {
        try {
            // Release on a full semaphore throws; swallowing it is what collapses repeated wakes
            // into one.
            _signal.Release();
        } catch (SemaphoreFullException) { }
    }

    async Task PumpAsync(CancellationToken cancellation) {
        while (!cancellation.IsCancellationRequested) {
            try {
                // The timeout keeps the windows' status fresh when the iPhone starts or stops listening.
                try { await _signal.WaitAsync(1000, cancellation); }
                catch (OperationCanceledException) { break; }

                try {
                    // Drains all ready work before waiting again, since one wake may stand for
                    // many enqueued ops.
                    while (await DoNextAsync(cancellation)) { }

                    if (cancellation.IsCancellationRequested)
                        break;

                    // Checked after each drain and each one-second timeout, so the quiet time is
                    // noticed within about a second.
                    await NudgeToStayAwakeAsync(cancellation);
                } catch (OperationCanceledException) {
                    break;
                } catch (Exception ex) {
                    // Send errors are logged and the loop waits for the next wake.
                    _log($"[send] {ex.Message}");
                }
            } catch (Exception ex) {
                // Anything else is logged and followed by a 250 ms back-off before the next round.
                _log($"[link] {ex.GetType().Name}: {ex.Message}");
                try { await Task.Delay(250, cancellation); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// The keep-awake nudge: one unit right and back over the mouse report, once no report has
    /// gone for <see cref="KeepAwakeQuietMs"/>. Only while the lease runs, the iPhone listens on
    /// the mouse report and is awake, and never in the middle of a press.
    /// </summary>
    async Task NudgeToStayAwakeAsync(CancellationToken cancellation) {
        // Never in the middle of a press, where a relative move would drag the finger.
        if (!KeepingAwake || _pressed)
            return;
        if (_clock.ElapsedMilliseconds - _lastReportAt < KeepAwakeQuietMs)
            return;

        IHidPeripheral? p = _peripheral;
        if (p == null || p.MouseSubscribers == 0 || p.PhoneAsleep)
            return;

        // The pair nets zero motion but counts as two reports, so _lastReportAt restarts the quiet
        // time. It also marks the absolute position as stale.
        await SendRelativeAsync(p, MouseButtons.None, 1, 0, 0, cancellation);
        await SendRelativeAsync(p, MouseButtons.None, -1, 0, 0, cancellation);

        try {
            Nudged?.Invoke();
        } catch (Exception ex) {
            _log($"[hid  ] {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes the next piece of work and sends it: one queued signal, a drag step, a scroll or a
    /// hover; <c>false</c> when there is nothing to do. While Bluetooth is not running, the queue
    /// and all pending work are dropped.
    /// </summary>
    async Task<bool> DoNextAsync(CancellationToken cancellation) {
        // Priority order: queued ops, then a drag step while pressed; otherwise scroll before
        // hover.
        var peripheral = _peripheral;
        if (peripheral == null) {
            // Dropped work is not replayed when the peripheral comes up later.
            while (_ordered.TryDequeue(out _)) { }

            lock (_gate) {
                _hoverDirty = _dragDirty = false;
                _scrollBacklogPt = 0;
                if (_languageHold) {
                    _languageHold = false;
                    StopLanguageTimer();
                    _log($"[lang ] the language button's walk of {_languageSteps} step(s) is forgotten: Bluetooth is not running");
                }
            }

            // _pressed is cleared without a lift report, since there is nowhere to send it.
            _pressed = false;
            return false;
        }

        var absoluteListeners = peripheral.AbsoluteSubscribers;
        // A new absolute listener leaves the phone's pointer state unknown. The last position is
        // forgotten, so the next press settles longer, and any press is forgotten too.
        if (absoluteListeners > 0 && _absoluteListeners == 0) {
            _absX = _absY = -1;
            _pressed = false;
        }

        _absoluteListeners = absoluteListeners;

        if (_ordered.TryDequeue(out var op)) {
            await ExecuteAsync(peripheral, op, cancellation);
            return true;
        }

        if (_pressed) {
            if (await DragStepAsync(peripheral, cancellation))
                return true;
        } else {
            bool hasScroll;
            bool hoverDirty;
            int hoverX, hoverY;
            lock (_gate) {
                // Less than one point of backlog does not start a scroll.
                hasScroll = Math.Abs(_scrollBacklogPt) >= 1;
                hoverDirty = _hoverDirty;
                hoverX = _hoverX;
                hoverY = _hoverY;
                // Hover stays pending while a scroll is due, so it is sent after the scroll lifts.
                if (hoverDirty && !hasScroll)
                    _hoverDirty = false;
            }

            if (hasScroll) {
                await ScrollAsync(peripheral, cancellation);
                return true;
            }

            if (hoverDirty) {
                await MoveAbsoluteAsync(peripheral, hoverX, hoverY, cancellation);
                return true;
            }
        }

        return false;
    }

    /// <summary>Runs one queued signal.</summary>
    async Task ExecuteAsync(IHidPeripheral peripheral, Op op, CancellationToken cancellation) {
        switch (op.Kind) {
            case OpKind.Delay:
                await Task.Delay(op.DelayMs, cancellation);
                break;

            case OpKind.Keyboard:
                await WaitForReportSlotAsync(cancellation);
                peripheral.SendKeyboard(op.Modifiers, op.Usages ?? Array.Empty<byte>());
                _lastReportAt = _clock.ElapsedMilliseconds;
                break;

            case OpKind.Consumer:
                await WaitForReportSlotAsync(cancellation);
                peripheral.SendConsumer(op.Consumer);
                _lastReportAt = _clock.ElapsedMilliseconds;
                break;

            case OpKind.RelativeButtons:
                await SendRelativeAsync(peripheral, op.Buttons, op.Dx, op.Dy, op.Wheel, cancellation);
                break;

            case OpKind.PointDown:
                // A new press while one is held lifts first, so the two presses do not merge.
                if (_pressed)
                    await LiftAsync(peripheral, cancellation);

                await PressAtAsync(peripheral, op.X, op.Y, cancellation);
                break;

            case OpKind.PointUp: {
                // Wheel = 1 marks a drag target not yet reached: walk there before lifting.
                if (_pressed && op.Wheel == 1) {
                    // At most 400 steps, each up to the table's largest step of 84 pt. The walk
                    // ends when less than 0.3 pt remains.
                    var (goalXPt, goalYPt) = ToPoints(op.X, op.Y);
                    for (var step = 0; step < 400; step++)
                        if (!await StepTowardsAsync(peripheral, goalXPt - _estimateXPt, goalYPt - _estimateYPt,
                                DragTable[^1].pt, cancellation))
                            break;
                }

                await LiftAsync(peripheral, cancellation);
                break;
            }

            case OpKind.HomeSwipe: {
                if (_pressed)
                    await LiftAsync(peripheral, cancellation);

                // Starts 200 units above the bottom edge at the horizontal centre. The goal is 0.4
                // of the height above it: at aspect 2.17 the surface is 393 × 2.17 ≈ 853 pt tall,
                // giving a 341 pt swipe in steps of at most 30 pt.
                await PressAtAsync(peripheral, 16383, 32567, cancellation);
                var heightPt = ToPoints(0, HidDescriptors.AbsoluteMax).yPt;
                var goalYPt = _estimateYPt - heightPt * 0.4;
                // Ends once the estimate passes the goal or the rest is shorter than the smallest
                // step.
                while (_estimateYPt > goalYPt
                       && await StepTowardsAsync(peripheral, 0, goalYPt - _estimateYPt, ScrollMaxStepPt, cancellation)) { }

                await LiftAsync(peripheral, cancellation);
                break;
            }

            case OpKind.ReleaseAll:
                // Empty keyboard report, empty relative mouse report, lift, then empty consumer
                // report, each sent in its own report slot.
                await WaitForReportSlotAsync(cancellation);
                peripheral.SendKeyboard(KeyModifiers.None, Array.Empty<byte>());
                _lastReportAt = _clock.ElapsedMilliseconds;
                await SendRelativeAsync(peripheral, MouseButtons.None, 0, 0, 0, cancellation);
                if (_pressed)
                    await LiftAsync(peripheral, cancellation);
                await WaitForReportSlotAsync(cancellation);
                peripheral.SendConsumer(0);
                _lastReportAt = _clock.ElapsedMilliseconds;
                break;
        }
    }

    /// <summary>Waits until a report is allowed: at least MinReportIntervalMs after the last one.</summary>
    async Task WaitForReportSlotAsync(CancellationToken cancellation) {
        // For example, with the last report at 1000 ms and now 1006, it waits 9 ms; zero or less
        // means no wait.
        var wait = _lastReportAt + MinReportIntervalMs - _clock.ElapsedMilliseconds;
        if (wait > 0)
            await Task.Delay((int)wait, cancellation);
    }

    async Task WaitUntilAsync(long time, CancellationToken cancellation) {
        var wait = time - _clock.ElapsedMilliseconds;
        if (wait > 0)
            await Task.Delay((int)wait, cancellation);
    }

    async Task SendRelativeAsync(IHidPeripheral peripheral, MouseButtons buttons,
        int dx, int dy, int wheel, CancellationToken cancellation) {
        await WaitForReportSlotAsync(cancellation);
        peripheral.SendMouse(buttons, dx, dy, wheel);
        _lastReportAt = _clock.ElapsedMilliseconds;

        // Only a step with motion makes the absolute position stale; a buttons-only report does
        // not.
        if (dx != 0 || dy != 0)
            _relativeSinceAbsolute = true;
    }

    async Task SendAbsoluteAsync(IHidPeripheral peripheral, MouseButtons buttons, int x, int y,
        CancellationToken cancellation) {
        await WaitForReportSlotAsync(cancellation);
        peripheral.SendAbsolutePointer(buttons, x, y);
        _lastReportAt = _clock.ElapsedMilliseconds;

        // Only a real position change restarts the settle clock used by PressAtAsync.
        if (x != _absX || y != _absY)
            _lastAbsoluteMoveAt = _lastReportAt;

        _absX = x;
        _absY = y;
    }

    /// <summary>
    /// Moves the pointer to (x, y) in absolute digitizer coordinates (0..32767 per axis). After
    /// relative moves, a report at the same position goes eight units aside first, so the
    /// position is reported as a move.
    /// </summary>
    async Task MoveAbsoluteAsync(IHidPeripheral peripheral, int x, int y,
        CancellationToken cancellation) {
        x = Math.Clamp(x, 0, HidDescriptors.AbsoluteMax);
        y = Math.Clamp(y, 0, HidDescriptors.AbsoluteMax);

        // At the same place with no relative moves since, nothing is sent. Otherwise the aside
        // report goes 8 units left, or right when x is below 8.
        if (x == _absX && y == _absY) {
            if (!_relativeSinceAbsolute)
                return;

            var asideX = x >= 8 ? x - 8 : x + 8;
            await SendAbsoluteAsync(peripheral, MouseButtons.None, asideX, y, cancellation);
        }

        await SendAbsoluteAsync(peripheral, MouseButtons.None, x, y, cancellation);
        _relativeSinceAbsolute = false;
    }

    /// <summary>
    /// Moves to (x, y), lets the position settle — longer when the pointer's place was not
    /// known — and presses there.
    /// </summary>
    async Task PressAtAsync(IHidPeripheral peripheral, int x, int y, CancellationToken cancellation) {
        x = Math.Clamp(x, 0, HidDescriptors.AbsoluteMax);
        y = Math.Clamp(y, 0, HidDescriptors.AbsoluteMax);
        // Judged before the move, because MoveAbsoluteAsync clears _relativeSinceAbsolute.
        bool cameFromUnknown = _absX < 0 || _relativeSinceAbsolute;

        await MoveAbsoluteAsync(peripheral, x, y, cancellation);
        // Measured from the last real position change, so a press where the pointer has already
        // rested long enough goes at once.
        await WaitUntilAsync(_lastAbsoluteMoveAt + (cameFromUnknown ? SettleAfterUnknownMs : SettleMs), cancellation);
        await SendAbsoluteAsync(peripheral, MouseButtons.Left, x, y, cancellation);

        _pressed = true;
        _pressX = x;
        _pressY = y;
        _pressedAt = _clock.ElapsedMilliseconds;

        // The estimate restarts at the press point in screen points, and relative steps move it
        // from here.
        var (pressedXPt, pressedYPt) = ToPoints(x, y);
        _estimateXPt = pressedXPt;
        _estimateYPt = pressedYPt;
        await Task.Delay(AfterPressMs, cancellation);
    }

    /// <summary>
    /// Lifts the finger at the press point, no sooner than MinPressMs after the press.
    /// </summary>
    async Task LiftAsync(IHidPeripheral peripheral, CancellationToken cancellation) {
        if (!_pressed)
            return;

        await WaitUntilAsync(_pressedAt + MinPressMs, cancellation);
        // The lift is an absolute report at the press coordinates with no button, wherever
        // relative steps have moved the finger since.
        await SendAbsoluteAsync(peripheral, MouseButtons.None, _pressX, _pressY, cancellation);
        _pressed = false;
        // Clears any drag target left, so it is not walked at the next press.
        lock (_gate)
            _dragDirty = false;
    }

    /// <summary>
    /// One relative step towards the drag target; <c>false</c> once the target is reached and
    /// has not changed meanwhile.
    /// </summary>
    async Task<bool> DragStepAsync(IHidPeripheral peripheral, CancellationToken cancellation) {
        int targetX;
        int targetY;
        lock (_gate) {
            if (!_dragDirty)
                return false;
            targetX = _dragX;
            targetY = _dragY;
        }

        var (targetXPt, targetYPt) = ToPoints(targetX, targetY);
        if (await StepTowardsAsync(peripheral, targetXPt - _estimateXPt, targetYPt - _estimateYPt,
                DragTable[^1].pt, cancellation))
            return true;

        // Target reached. The mark is cleared only if DragTo did not change it during the step;
        // otherwise true keeps the pump stepping.
        lock (_gate) {
            if (_dragX == targetX && _dragY == targetY)
                _dragDirty = false;
            return _dragDirty;
        }
    }

    /// <summary>
    /// Sends one relative step along the wanted move, at most <paramref name="maxStepPt"/> long,
    /// and moves the estimate by what the step covers; <c>false</c> when the move is shorter
    /// than the smallest step.
    /// </summary>
    async Task<bool> StepTowardsAsync(IHidPeripheral peripheral, double wantXPt, double wantYPt,
        double maxStepPt, CancellationToken cancellation) {
        var distancePt = Math.Sqrt(wantXPt * wantXPt + wantYPt * wantYPt);
        // Distances under 0.3 pt, the table's one-unit step, count as reached.
        if (distancePt < DragTable[1].pt)
            return false;

        // The step length becomes report units and is split along the direction. For example, want
        // (0, 20): UnitsFor(20) interpolates between (16, 15.4) and (20, 23) to floor(18.42) = 18,
        // so dy = 18.
        var units = UnitsFor(Math.Min(distancePt, maxStepPt));
        var dx = (int)Math.Round(units * wantXPt / distancePt);
        var dy = (int)Math.Round(units * wantYPt / distancePt);
        // Rounding can zero both parts of a short diagonal step; one unit on the larger axis keeps
        // progress.
        if (dx == 0 && dy == 0) {
            if (Math.Abs(wantXPt) >= Math.Abs(wantYPt))
                dx = Math.Sign(wantXPt);
            else
                dy = Math.Sign(wantYPt);
        }

        await SendRelativeAsync(peripheral, MouseButtons.None, dx, dy, 0, cancellation);

        // The estimate moves by what the sent units cover, not by what was asked, so later steps
        // correct rounding. For example, 18 units gives 15.4 + 7.6 × 2 / 4 = 19.2 pt.
        var sentUnits = Math.Sqrt((double)dx * dx + (double)dy * dy);
        var movedPt = PointsFor(sentUnits);
        _estimateXPt += movedPt * dx / sentUnits;
        _estimateYPt += movedPt * dy / sentUnits;
        return true;
    }

    /// <summary>
    /// Scrolls by pressing at the grip and dragging in relative steps: a share of what is left
    /// per step, the tail in small steps. When the finger has travelled 0.3 of the screen's
    /// height and more is left, it rests, lifts and takes the grip again. A grip too close to
    /// the edge the finger moves towards is moved towards the middle first. The scroll ends
    /// when other work is queued or nothing more arrives for ScrollRestMs.
    /// </summary>
    async Task ScrollAsync(IHidPeripheral peripheral, CancellationToken cancellation) {
        int gripX;
        int gripY;
        double backlogPt;
        lock (_gate) {
            gripX = _scrollX;
            gripY = _scrollY;
            backlogPt = _scrollBacklogPt;
        }

        // A grip in the top 45% when the finger goes up, or in the bottom 45% when it goes down,
        // is moved to a fixed row in the opposite half, leaving room to travel.
        var heightPt = ToPoints(0, HidDescriptors.AbsoluteMax).yPt;
        var gripYPt = ToPoints(gripX, gripY).yPt;
        if (backlogPt < 0 && gripYPt < heightPt * 0.45)
            gripY = 20315;
        if (backlogPt > 0 && gripYPt > heightPt * 0.55)
            gripY = 12451;

        // Travel allowed per grip; at aspect 2.17 this is 0.3 × 853 ≈ 256 pt.
        var maxTravelPt = heightPt * 0.3;
        await PressAtAsync(peripheral, gripX, gripY, cancellation);
        var startYPt = _estimateYPt;
        var remainingPt = 0.0;
        var restingSince = _clock.ElapsedMilliseconds;

        // Any queued op ends the scroll, so keys and presses do not wait behind a long scroll.
        while (_ordered.IsEmpty) {
            lock (_gate) {
                // New wheel input joins what is left, so the scroll continues under the same grip.
                remainingPt += _scrollBacklogPt;
                _scrollBacklogPt = 0;
            }

            var leftPt = Math.Abs(remainingPt);
            if (leftPt >= DragTable[1].pt) {
                // For example, 200 pt left gives a 24 pt step, and 50 pt left gives 2.3 pt steps.
                var stepPt = leftPt <= ScrollTailPt
                    ? Math.Min(leftPt, ScrollTailStepPt)
                    : Math.Clamp(leftPt * ScrollShare, ScrollTailStepPt, ScrollMaxStepPt);
                var beforeYPt = _estimateYPt;
                if (!await StepTowardsAsync(peripheral, 0, Math.Sign(remainingPt) * stepPt, stepPt, cancellation)) {
                    remainingPt = 0;
                } else {
                    // Subtracting the estimated movement, not stepPt, keeps the remainder in line
                    // with what was actually sent.
                    remainingPt -= _estimateYPt - beforeYPt;
                    restingSince = _clock.ElapsedMilliseconds;
                    // A regrip happens only when more than the tail remains; the finger rests
                    // ScrollRestMs before it lifts.
                    if (Math.Abs(_estimateYPt - startYPt) >= maxTravelPt && Math.Abs(remainingPt) > ScrollTailPt) {
                        await Task.Delay(ScrollRestMs, cancellation);
                        await LiftAsync(peripheral, cancellation);
                        await PressAtAsync(peripheral, gripX, gripY, cancellation);
                        startYPt = _estimateYPt;
                    }
                }
            } else {
                // With nothing to scroll, it waits in report-interval ticks and lifts once
                // ScrollRestMs has passed since the last step.
                remainingPt = 0;
                if (_clock.ElapsedMilliseconds - restingSince >= ScrollRestMs)
                    break;

                await Task.Delay(MinReportIntervalMs, cancellation);
            }
        }

        await LiftAsync(peripheral, cancellation);
    }

    /// <summary>
    /// Digitizer coordinates in points of the iPhone's screen; an aspect ratio out of range
    /// falls back to 2.17.
    /// </summary>
    (double xPt, double yPt) ToPoints(int x, int y) {
        // Read on each call, so a change from the window applies to the next step. NaN fails both
        // comparisons and falls back as well.
        var aspect = _screenAspect();
        if (!(aspect > 0.3) || !(aspect < 4))
            aspect = 2.17;

        // For example, y = 32767 at aspect 2.17 gives 393 × 2.17 = 852.81 pt.
        return (x * ScreenWidthPt / HidDescriptors.AbsoluteMax, y * ScreenWidthPt * aspect / HidDescriptors.AbsoluteMax);
    }

    /// <summary>The report units for a step of this many points, interpolated in the table.</summary>
    static int UnitsFor(double points) {
        // Finds the highest row whose points the step reaches and interpolates towards the next
        // row, rounding down. Steps at or above 84 pt give 40 units, and anything under 0.3 pt
        // gives 1.
        for (var i = DragTable.Length - 1; i > 0; i--) {
            var (units, pt) = DragTable[i];
            if (points < pt)
                continue;

            if (i == DragTable.Length - 1)
                return (int)units;

            var (nextUnits, nextPt) = DragTable[i + 1];
            return (int)Math.Floor(units + (nextUnits - units) * (points - pt) / (nextPt - pt));
        }

        return 1;
    }

    /// <summary>The points a step of this many report units covers, interpolated in the table.</summary>
    static double PointsFor(double units) {
        // Finds the first row with at least these units and interpolates from the row below.
        // Beyond 40 units it scales the last row linearly, so 60 units gives 126 pt.
        for (var i = 1; i < DragTable.Length; i++) {
            var (upperUnits, upperPt) = DragTable[i];
            if (units > upperUnits)
                continue;

            var (lowerUnits, lowerPt) = DragTable[i - 1];
            return lowerPt + (upperPt - lowerPt) * (units - lowerUnits) / (upperUnits - lowerUnits);
        }

        var (lastUnits, lastPt) = DragTable[^1];
        return lastPt * units / lastUnits;
    }

    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancels both tasks and waits up to three seconds for each; timeouts and task faults are
        // swallowed.
        _stop.Cancel();
        foreach (var task in new[] { _pump, _supervisor }) {
            if (task == null)
                continue;

            try {
                await task.WaitAsync(TimeSpan.FromSeconds(3));
            } catch (Exception) { }
        }

        // Once the timer is disposed, a later LanguageStep catches ObjectDisposedException from it
        // and ends the walk.
        _languageTimer.Dispose();

        var peripheral = _peripheral;
        // With _peripheral cleared first, a pump still running would drop work instead of sending
        // it.
        _peripheral = null;
        if (peripheral != null) {
            try {
                // The final release reports go directly, without the queue or report spacing,
                // since the pump has been stopped.
                peripheral.SendKeyboard(KeyModifiers.None, Array.Empty<byte>());
                peripheral.SendMouse(MouseButtons.None, 0, 0, 0);
                if (_pressed)
                    peripheral.SendAbsolutePointer(MouseButtons.None, _pressX, _pressY);
                peripheral.SendConsumer(0);
            } catch (Exception) { }
        }

        try {
            _device.Dispose();
        } catch (Exception ex) {
            _log($"[stop ] {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Relative report units against the points a step of that size moves the finger on the
    /// iPhone's screen.
    /// </summary>
    static readonly (double units, double pt)[] DragTable = {
        (0, 0), (1, 0.3), (2, 0.6), (3, 1.1), (4, 1.6), (5, 2.3), (6, 3),
        (8, 4.7), (10, 6.9), (12, 9.3), (16, 15.4), (20, 23), (28, 42.7), (40, 84),
    };

    /// <summary>
    /// One queued signal. Each kind reads only its own fields, and PointUp reuses Wheel as the
    /// unreached-target flag.
    /// </summary>
    readonly record struct Op(OpKind Kind,
        KeyModifiers Modifiers = KeyModifiers.None,
        byte[]? Usages = null,
        byte Consumer = 0,
        int DelayMs = 0,
        MouseButtons Buttons = MouseButtons.None,
        int Dx = 0, int Dy = 0, int Wheel = 0,
        int X = 0, int Y = 0);

    enum OpKind {
        Keyboard,
        Consumer,
        Delay,
        RelativeButtons,
        PointDown,
        PointUp,
        HomeSwipe,
        ReleaseAll,
    }
}
