/*
 * Turns the picture's pointer, wheel and key events into calls on the HID link. Hovers and drags
 * go through _waitingMove and a 25 ms one-shot, so only the newest place is sent; wheel amounts
 * pile up in _scrollBacklog, and a 40 ms one-shot sends their whole steps. Touching ties these
 * together: while it is set, moves become drags and the wheel is ignored, and EndTouch sends any
 * pending drag place before lifting the finger. Keys are recorded in _heldKeys as they go down, so
 * losing the keyboard, deactivating the window or a language step can release them at the phone.
 * Home is rate-limited through _homeSent.
 */
using Galvinex.Core.Hid;

namespace Galvinex.Core.Input;

/// <summary>A point in the picture, and whether it lies inside it.</summary>
public readonly record struct Place(bool Inside, int X, int Y);

/// <summary>
/// The picture's input, turned into the phone's input: presses, drags, hovering, the wheel and the keys go to
/// the phone through the <see cref="HidLink"/>.
/// </summary>
public sealed class PhoneInput : IDisposable
{
    /// <remarks>HID's scale for the absolute X/Y.</remarks>
    private const int AbsoluteMax = 32767;

    private readonly HidLink _hid;
    private readonly Action<string> _log;
    /// <summary>
    /// Told to show or hide the pointer, to take or drop the keyboard, and when Typing changes.
    /// </summary>
    private readonly IPhoneSurface _surface;

    // Only the newest place is sent, twenty-five milliseconds behind the mouse.
    private readonly IOneShot _moveTimer;
    /// <summary>
    /// 'g' marks a drag and 'h' a hover; a new move overwrites one that has not been sent.
    /// </summary>
    private (char Type, int X, int Y)? _waitingMove;

    public PhoneInput(HidLink hid, Action<string> log, IPhoneSurface surface, Func<int, Action, IOneShot> oneShot)
    {
        _hid = hid;
        _log = log;
        _surface = surface;
        // The factory takes a delay in milliseconds and the callback to run; both timers are
        // disposed in Dispose.
        _moveTimer = oneShot(25, FlushMove);
        _scrollTimer = oneShot(40, FlushScroll);
    }

    /// <summary>Raised whenever a press or a scroll has been sent to the phone.</summary>
    public event Action? Acted;

    /// <summary>Per-event trace of what the input is being turned into (the log's <c>[trace]</c> lines).</summary>
    public bool TraceInput { get; set; }

    /// <summary>The picture has the keyboard: keys go to the phone until Escape or until the picture loses the keyboard.</summary>
    public bool Typing { get; private set; }

    /// <summary>
    /// Set by a left press inside the picture and cleared only by EndTouch.
    /// </summary>
    public bool Touching { get; private set; }

    // The usages held down at the phone; released when the picture loses the keyboard or the window is deactivated.
    private const byte LeftControl = 224, RightControl = 228, Space = 44;
    private const int PauseAfterSwitchMs = 100;
    /// <summary>
    /// Filled by KeyDown before each key goes out and emptied by KeyUp and ReleaseEverything, so it
    /// lists what the phone is taken to be holding.
    /// </summary>
    private readonly HashSet<byte> _heldKeys = new();

    /// <summary>What the mouse wheel is worth in the unit the phone scrolls by.</summary>
    public double ScrollPointsPerUnit { get; set; } = 100;
    /// <summary>
    /// Clock times of the Home presses sent within the last HomeSpanMs.
    /// </summary>
    private readonly List<long> _homeSent = new();

    // Three quick presses of Home are the accessibility shortcut, which can switch AssistiveTouch off, so no
    // more than two go out within a second and a half.
    private const int HomeSpanMs = 1500, HomeMost = 2;

    /// <summary>Milliseconds, for the drop above.</summary>
    internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// <summary>
    /// Releases everything held at the phone - the phone must not keep one of the computer's keys down.
    /// </summary>
    public void ReleaseEverything()
    {
        // The set is emptied first, and ReleaseAll is sent whether or not anything was recorded.
        _heldKeys.Clear();
        Trace("release all");
        _hid.ReleaseAll();
    }

    /// <summary>The mouse moved: a drag while touching, a hover while inside the picture.</summary>
    public void PointerMove(Place place)
    {
        // During a touch, the place is sent as a drag even when it lies outside the picture, so a
        // drag that leaves the picture keeps following the mouse.
        if (Touching)
        {
            Pointer(visible: true, down: true);
            QueueMove('g', place);
        }
        else if (place.Inside)
        {
            Pointer(visible: true, down: false);
            QueueMove('h', place);
        }
        else Pointer(visible: false, down: false);
    }

    public void PointerLeave()
    {
        // During a drag the pointer stays shown.
        if (!Touching) Pointer(visible: false, down: false);
    }

    public void PointerDown(Place place, PointerButton button)
    {
        if (!place.Inside) return;
        // Any press inside the picture, the right button included, takes the keyboard first.
        _surface.TakeKeyboard();
        if (button == PointerButton.Right) { Home(); return; }
        // Any other button, or a second left press while one is held, sends nothing.
        if (button != PointerButton.Left || Touching) return;
        Touching = true;
        // Dropping a queued hover keeps FlushMove from sending it after the finger is down.
        _waitingMove = null;
        Pointer(true, true);
        // Coordinates are on the 0..32767 scale, so X = 16384 logs as 50 % across.
        _log($"[tap ] down at {Percent(place.X)} % across, {Percent(place.Y)} % down");
        Trace($"point down {place.X},{place.Y}");
        _hid.PointDown(place.X, place.Y);
        Acted?.Invoke();
    }

    public void PointerUp(PointerButton button)
    {
        if (button == PointerButton.Left) EndTouch();
    }

    /// <summary>Lifting the finger - also when the picture loses the mouse while a drag is going on.</summary>
    public void EndTouch()
    {
        // Returns at once when no touch is going on, so WindowDeactivated and PictureGone can call
        // it whatever the state.
        if (!Touching) return;
        Touching = false;
        // A drag's last place goes out before the finger comes up.
        if (_waitingMove is { Type: 'g' } last)
        {
            Trace($"drag to {last.X},{last.Y}");
            _hid.DragTo(last.X, last.Y);
        }
        _waitingMove = null;
        _log("[tap ] up");
        Trace("point up");
        _hid.PointUp();
        // The pointer is shown again in its up state, with the visibility it last had.
        Pointer(_pointerVisible, false);
    }

    // Whether the pointer was last shown - kept so lifting the finger re-shows it at once instead of waiting
    // for the next move.
    private bool _pointerVisible;

    private void Pointer(bool visible, bool down)
    {
        _pointerVisible = visible;
        _surface.ShowPointer(visible, down);
    }

    /// <summary>Keeps only the newest place; the timer sends it.</summary>
    private void QueueMove(char type, Place place)
    {
        _waitingMove = (type, place.X, place.Y);
        // The timer sends whatever _waitingMove holds when it fires, not the place that started
        // it.
        _moveTimer.Start();
    }

    private void FlushMove()
    {
        // Nothing is waiting when EndTouch or a press has already taken or cleared the move.
        if (_waitingMove is not { } move) return;
        _waitingMove = null;
        if (move.Type == 'g') { Trace($"drag to {move.X},{move.Y}"); _hid.DragTo(move.X, move.Y); }
        else
        {
            Trace($"hover {move.X},{move.Y}");
            _hid.Hover(move.X, move.Y);
        }
    }

    private (int X, int Y)? _scrollPlace;
    /// <summary>
    /// Wheel units times ScrollPointsPerUnit; with the default of 100, a notch of 1.0 adds 100 and
    /// one of 0.37 adds 37.
    /// </summary>
    private double _scrollBacklog;

    /// <summary>
    /// Wheel notches are gathered and sent at most every forty milliseconds; what is left below a whole step
    /// stays for the next.
    /// </summary>
    private readonly IOneShot _scrollTimer;

    public void Wheel(Place place, double units)
    {
        if (!place.Inside || Touching) return;
        // Only the newest place is kept, and a flush sends the whole backlog there.
        _scrollPlace = (place.X, place.Y);
        _scrollBacklog += units * ScrollPointsPerUnit;
        _scrollTimer.Start();
    }

    private void FlushScroll()
    {
        // Whole steps only: the rest stays in the backlog.
        var step = (int)Math.Truncate(_scrollBacklog);
        // Truncation goes toward zero: a backlog of 37.6 sends 37 and keeps 0.6, and -2.7 sends -2
        // and keeps -0.7. A backlog under one whole step, or a flush before any wheel, sends
        // nothing.
        if (step == 0 || _scrollPlace is not { } place) return;
        _scrollBacklog -= step;
        step = Math.Clamp(step, -1500, 1500);
        _log($"[tap ] scroll {step} pt at {Percent(place.X)} % across, {Percent(place.Y)} % down");
        Trace($"scroll {step} at {place.X},{place.Y}");
        _hid.ScrollAt(place.X, place.Y, step);
        Acted?.Invoke();
    }

    public void PictureGotKeyboard() { Typing = true; _surface.InputStateChanged(); }

    public void PictureLostKeyboard()
    {
        Typing = false;
        // Held keys are released, so the phone is not left with a key down once keys stop reaching
        // it.
        if (_heldKeys.Count > 0) ReleaseEverything();
        _surface.InputStateChanged();
    }

    /// <returns>Whether the key is the picture's.</returns>
    public bool KeyDown(KeyKind kind, byte usage, bool repeat)
    {
        // Returning false tells the caller that the key is not the picture's.
        if (!Typing) return false;

        // Escape is never sent to the phone; it only hands the keyboard back through the surface.
        if (kind == KeyKind.Escape) { _surface.DropKeyboard(); return true; }
        if (repeat) return true;        // the phone has the key down already
        if (kind == KeyKind.Home) { Home(); return true; }
        // Key kinds other than Key, Escape and Home are consumed without being sent.
        if (kind != KeyKind.Key) return true;
        // Modifiers go out as they are; any other key is looked at first.
        if (usage is < LeftControl or > 231)
        {
            // Usages 224 through 231 are the eight modifiers that the report map declares as
            // 0xE0..0xE7. For any other usage, Control+Space with no other key held calls
            // OwnLanguageKey in place of asking whether a switch is due, and the Space itself
            // still goes out below.
            var controlHeld = _heldKeys.Contains(LeftControl) || _heldKeys.Contains(RightControl);
            var otherHeld = _heldKeys.Any(held => held is not (LeftControl or RightControl));
            if (usage == Space && controlHeld && !otherHeld) OwnLanguageKey?.Invoke();
            // A language switch that is due goes to the phone ahead of the key.
            else if (SwitchDueBeforeKey?.Invoke() == true)
            {
                _log("[lang ] language switch sent to the phone (ahead of a key: the language of the computer had changed)");
                Trace("language switch ahead of a key");
                _hid.SwitchLanguage(PauseAfterSwitchMs);
            }
        }
        // The usage is recorded before it is sent, so every release path includes it; the set
        // keeps one entry per usage.
        _heldKeys.Add(usage);
        Trace($"key 0x{usage:X2} down");
        _hid.Key(usage, true);
        return true;
    }

    public bool KeyUp(KeyKind kind, byte usage)
    {
        // A key-up is only sent for a usage recorded as held, so a key pressed before the picture
        // had the keyboard is not released at the phone. In every other case, the result says
        // whether the picture still claims keys.
        if (kind == KeyKind.Key && _heldKeys.Remove(usage)) { Trace($"key 0x{usage:X2} up"); _hid.Key(usage, false); return true; }
        return Typing;
    }

    // --- language ---

    public bool KeysHeld => _heldKeys.Count > 0;

    /// <summary>Asked before a key that is not a modifier goes out: whether a language switch is due first. When it is, the switch goes to the phone ahead of the key.</summary>
    public Func<bool>? SwitchDueBeforeKey { get; set; }

    /// <summary>Called when Space goes down while a Control key and nothing else is held.</summary>
    public Action? OwnLanguageKey { get; set; }

    /// <summary>
    /// Goes one step to the other language at the phone, after releasing any keys held there.
    /// </summary>
    public int LanguageStep(string why)
    {
        // Keys are released first, so none stays down while the phone switches language.
        if (_heldKeys.Count > 0) ReleaseEverything();
        Trace("language step");
        return _hid.LanguageStep(why);
    }

    /// <summary>Whether a language switch is held down at the phone.</summary>
    public bool LanguageHoldActive => _hid.LanguageHoldActive;

    /// <summary>
    /// The picture's window is no longer the one in use: ends any language hold, lifts the finger, hides the
    /// pointer and releases anything the phone is still holding.
    /// </summary>
    public void WindowDeactivated()
    {
        // The order is: the language hold ends, the finger lifts (sending any pending drag place),
        // the pointer hides, and held keys are released.
        _hid.EndLanguageHold("the window is no longer the one in use");
        EndTouch();                                  // a finger down (or a drag going on) isn't allowed to outlive the window
        Pointer(visible: false, down: false);
        if (_heldKeys.Count > 0) ReleaseEverything();
    }

    /// <summary>The picture is no longer there (device change, end of the screen send).</summary>
    public void PictureGone()
    {
        // Unlike WindowDeactivated, this leaves held keys alone.
        EndTouch();
        Pointer(visible: false, down: false);
    }

    public bool Home()
    {
        var now = Clock();
        // Sends older than HomeSpanMs drop out first. With sends at 0 and 500 ms, a press at 1000
        // ms is dropped, while one at 1600 ms is sent because the send at 0 has aged out.
        _homeSent.RemoveAll(at => now - at >= HomeSpanMs);
        if (_homeSent.Count >= HomeMost)
        {
            _log("[tap ] home not sent: it would be the third within 1.5 s, and three quick presses of Home are the iPhone's accessibility shortcut (it can switch AssistiveTouch off)");
            Trace("home dropped");
            return false;
        }
        // Only presses that are sent are recorded, so dropped ones do not lengthen the wait.
        _homeSent.Add(now);
        _log("[tap ] home");
        Trace("home");
        _hid.Home();
        return true;
    }

    /// <summary>Home by dragging up from the bottom edge.</summary>
    public void HomeBySwipe()
    {
        _log("[tap ] home by swipe");
        Trace("home by swipe");
        _hid.HomeBySwipe();
    }

    /// <summary>Shows or hides the phone's on-screen keyboard.</summary>
    public void PhoneKeyboard()
    {
        _log("[tap ] phone keyboard show/hide");
        Trace("phone keyboard");
        _hid.ToggleScreenKeyboard();
    }

    /// <summary>Passes keeping the phone awake on to the link.</summary>
    public void KeepAwake(bool on) => _hid.KeepAwake(on);

    /// <summary>A coordinate as a whole percentage of the picture.</summary>
    private static int Percent(int coordinate) => (int)Math.Round(coordinate * 100.0 / AbsoluteMax);

    /// <summary>
    /// Trace lines go to the same log, and only while TraceInput is on.
    /// </summary>
    private void Trace(string what) { if (TraceInput) _log("[trace] " + what); }

    public void Dispose()
    {
        // Only the two timers are disposed here; the HID link is left to whoever passed it in.
        _moveTimer.Dispose();
        _scrollTimer.Dispose();
    }
}
