/*
 * Judges whether presses visibly land on the phone by matching input events against picture
 * changes. Pressed and Nudged record input. Changed either answers what is waiting, ignores a
 * change that follows input with nothing waiting, or takes the change for the screen's own redraw.
 * Get reports the state. Every call first runs Settle, which turns presses older than AnswerMs
 * into unanswered ones, so the counts only move when the object is called. All state sits behind
 * one lock, and times are the caller's milliseconds.
 */
namespace Galvinex.Core.Input;

/// <summary>
/// What the past few seconds came to: the verdict, how many presses went unanswered, for how long, and whether
/// the card about it is due.
/// </summary>
public readonly record struct PressState(
    PointerVerdict Verdict,
    int Unanswered,
    int OverMs,
    bool CardDue
);

/// <summary>
/// Whether presses land on the screen: a press counts as answered when the picture changes within
/// <see cref="AnswerMs"/> of it. Changes that come on the beat of a clock (once a minute) are taken for the
/// screen drawing on its own, not for an answer.
/// </summary>
public sealed class PressWatch
{
    // How long a press gets to land on the screen before it counts as unanswered.
    public const int AnswerMs = 2000;
    // How long after the last input a change with nothing waiting is neither an answer nor the screen's own.
    private const int FollowMs = 3000;
    // This many presses unanswered for this long are what the card is about.
    private const int CardPresses = 3;
    private const int CardSpanMs = 6000;
    // How far off the clock's beat a change may be and still be the clock, and for how many beats.
    private const int ClockSlackMs = 1500;
    /// <summary>
    /// Beats are recognised up to ten clock periods after the last own change; with the default of
    /// 60000 ms, that reaches 601500 ms later.
    /// </summary>
    private const int ClockForgetAfter = 10;

    private readonly object _gate = new();
    private readonly List<long> _waiting = new();
    private int _unanswered;
    private long _firstUnansweredAt;
    /// <summary>
    /// The unanswered count at the last Dismiss; the card is due again once _unanswered is at least
    /// CardPresses above it.
    /// </summary>
    private int _dismissedAt;
    /// <summary>
    /// Set when the screen drew on its own while presses were unanswered; it makes Get choose
    /// NotAnsweredAlive over NotAnswered.
    /// </summary>
    private bool _alive;
    private long _nudgeAt;
    private bool _nudgeWaiting;
    /// <summary>
    /// Counts answered nudges; Settle sets it back to zero when a nudge goes unanswered past
    /// AnswerMs.
    /// </summary>
    private int _nudgesAnswered;

    // The beat of the screen's own changes (internal so tests can shorten it).
    internal int ClockMs { get; set; } = 60000;
    /// <summary>
    /// Starts far in the past, but at half of long.MinValue, so that now - _lastInputAt cannot
    /// overflow.
    /// </summary>
    private long _lastInputAt = long.MinValue / 2;
    /// <summary>
    /// Zero means no own change has been seen yet, which turns IsTheClock off.
    /// </summary>
    private long _selfChangeAt;
    private PointerVerdict _verdict;

    public void Pressed(long now)
    {
        lock (_gate)
        {
            Settle(now);
            _waiting.Add(now);
            // Past 30 waiting presses, the oldest is dropped without counting as unanswered.
            if (_waiting.Count > 30) _waiting.RemoveAt(0);
            _lastInputAt = now;
        }
    }

    /// <summary>
    /// An event whose answer is weaker evidence than a press's: it takes two of them answered in a row to
    /// count as an answer.
    /// </summary>
    public void Nudged(long now)
    {
        lock (_gate)
        {
            Settle(now);
            _nudgeAt = now;
            _nudgeWaiting = true;
            _lastInputAt = now;
        }
    }

    /// <summary>
    /// The picture changed: an answer to what is waiting, or the screen drawing on its own.
    /// </summary>
    public void Changed(long now)
    {
        lock (_gate)
        {
            Settle(now);
            var itsOwn = IsTheClock(now);
            // A change answers waiting presses only when it is off the clock's beat; a change on
            // the beat falls through and is taken as the screen's own.
            if (!itsOwn && _waiting.Count > 0)
            {
                Answer();
                return;
            }
            if (!itsOwn && _nudgeWaiting)
            {
                _nudgeWaiting = false;
                if (++_nudgesAnswered >= 2)
                    Answer();
                return;
            }
            // A change within FollowMs of the last input, with nothing waiting, is neither an
            // answer nor the screen's own.
            if (!itsOwn && now - _lastInputAt <= FollowMs)
                return;
            // The screen drawing on its own: it is alive, whatever happened to the presses.
            _selfChangeAt = now;
            if (_unanswered > 0) _alive = true;
        }
    }

    /// <summary>
    /// The card was dismissed: it is not due again until as many presses more have gone unanswered.
    /// </summary>
    public void Dismiss()
    {
        lock (_gate) { _dismissedAt = _unanswered; }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _waiting.Clear();
            _unanswered = 0;
            _dismissedAt = 0;
            _alive = false;
            _nudgeWaiting = false;
            _nudgesAnswered = 0;
            _selfChangeAt = 0;
            _verdict = PointerVerdict.Unknown;
        }
    }

    public PressState Get(long now)
    {
        lock (_gate)
        {
            Settle(now);
            var overMs = _unanswered > 0 ? now - _firstUnansweredAt : 0;
            // Example: presses at 0, 1000 and 2000 ms are all unanswered by 4001 ms, but the card
            // needs a Get at 6000 ms or later, since the span counts from the first press.
            var card = _unanswered >= CardPresses && overMs >= CardSpanMs;
            // The verdict only turns to NotAnsweredAlive or NotAnswered here, and it stays that way until
            // Answer or Reset.
            if (card) _verdict = _alive ? PointerVerdict.NotAnsweredAlive : PointerVerdict.NotAnswered;
            // After a Dismiss at 3 unanswered presses, CardDue needs 6.
            return new PressState(_verdict, _unanswered, (int)Math.Min(overMs, int.MaxValue), card && _unanswered - _dismissedAt >= CardPresses);
        }
    }

    private void Answer()
    {
        _waiting.Clear();
        _nudgeWaiting = false;
        _unanswered = 0;
        _dismissedAt = 0;
        _alive = false;
        _verdict = PointerVerdict.Answered;
    }

    // Presses older than AnswerMs go over to the unanswered count; a nudge that old is forgotten.
    private void Settle(long now)
    {
        while (_waiting.Count > 0 && now - _waiting[0] > AnswerMs)
        {
            if (_unanswered++ == 0)
            {
                // The span counts from the press itself, not from the moment Settle found it.
                _firstUnansweredAt = _waiting[0];
                _alive = false;
            }
            _waiting.RemoveAt(0);
        }
        if (_nudgeWaiting && now - _nudgeAt > AnswerMs)
        {
            _nudgeWaiting = false;
            _nudgesAnswered = 0;
        }
    }

    // A change a whole number of beats after the screen's last own change (within the slack, for a limited
    // number of beats) is the clock repainting.
    private bool IsTheClock(long now)
    {
        if (_selfChangeAt == 0) return false;
        var since = now - _selfChangeAt;
        // With ClockMs at 60000 and a slack of 1500, since must lie between 58500 and 601500. A
        // since of 119200 has an offBeat of 59200, close to the second beat, so it is the clock; a
        // since of 90000 has an offBeat of 30000, so it is not.
        if (since < ClockMs - ClockSlackMs || since > (long)ClockMs * ClockForgetAfter + ClockSlackMs) return false;
        var offBeat = since % ClockMs;
        return offBeat <= ClockSlackMs || offBeat >= ClockMs - ClockSlackMs;
    }
}
