using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Galvinex.Core;
using Galvinex.Core.Demo;
using Galvinex.Core.Screen;
using static Galvinex.Core.Lang;

namespace Galvinex.App.Demo;

/// <summary>
/// A phone drawn by Galvinex itself and handed to the controller as a capture source, so the tool
/// can be shown in use without a real device in the stream.
/// </summary>
sealed class DemoScreen : IScreenSource, IDisposable
{
    /// <summary>
    /// Logical phone size; Scale 2 gives a 786×1704 pixel frame.
    /// </summary>
    const int Width = 393, Height = 852, Scale = 2;

    /// <summary>
    /// What the drawn phone shows. The default is none of the problem states: the phone is drawn
    /// as if it were working.
    /// </summary>
    public ScreenState Pretend { get; set; } = ScreenState.Live;

    readonly FrameStore _frames;
    readonly FakePhone _phone;
    readonly DispatcherTimer _timer;
    bool _started;

    public DemoScreen(FrameStore frames, FakePhone phone)
    {
        _frames = frames;
        _phone = phone;
        // Draw runs on the UI dispatcher; 50 ms allows up to 20 checks a second.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += (_, _) => Draw();
    }

    /// <summary>
    /// Reports Idle until Start has been called, then whatever Pretend holds.
    /// </summary>
    public ScreenState State => _started ? Pretend : ScreenState.Idle;
    public string DeviceName => T("iPhone (показ)");
    public string? Problem => null;

    public event Action<string>? Log;

    public void Start()
    {
        _started = true;
        Log?.Invoke("[demo ] a drawn phone stands in for the real one");
        _timer.Start();
    }

    public void Restart()
    {
        // The next tick repaints the phone rather than leaving the old picture in the store.
        _drawnVersion = -1;
        // Dropping any pretended problem state lets Draw resume painting on its next tick.
        if (Pretend != ScreenState.Live) Pretend = ScreenState.Live;
    }

    /// <summary>
    /// Version and minute of the last painted scene; -1 forces the next Draw to paint.
    /// </summary>
    long _drawnVersion = -1;
    int _drawnMinute = -1;

    unsafe void Draw()
    {
        if (Pretend != ScreenState.Live)
        {
            // A phone that is not ready shows no frame at all.
            if (_frames.Size.W != 0) _frames.Clear();
            // The store no longer holds the picture, so a full repaint must follow once the phone
            // is Live again.
            _drawnVersion = -1;
            return;
        }
        // The status-bar clock shows hours and minutes, so a minute change alone needs a repaint.
        var minute = DateTime.Now.Minute;
        var version = _phone.Version;

        // A frame overdue by more than a second is stored again even when the picture did not change.
        var refresh = Environment.TickCount64 - _frames.LastFrameAt > 1000;

        // Nothing changed and the stored frame is recent, so this tick does nothing.
        if (version == _drawnVersion && minute == _drawnMinute && !refresh) return;
        // True whenever the phone state or the minute changed; false means this tick only
        // re-stores an overdue frame.
        var sceneChanged = version != _drawnVersion || minute != _drawnMinute;
        _drawnVersion = version;
        _drawnMinute = minute;

        // Only a new scene pays for painting and for swapping the red and blue channels; a frame
        // that is stored because it is overdue is exactly the same picture as the one before it.
        if (sceneChanged)
        {
            using (var g = _target.CreateDrawingContext())
                Paint(g);
            // Straight into the FrameStore as raw pixels.
            fixed (byte* p = _pixels)
                _target.CopyPixels(new PixelRect(0, 0, TargetWidth, TargetHeight), (IntPtr)p, _pixels.Length, TargetWidth * 4);
            // Rows are copied 786×4 = 3144 bytes apart with no padding; on an RGBA target,
            // swapping bytes 0 and 2 of each pixel leaves the buffer in BGRA order.
            if (_target.Format == PixelFormat.Rgba8888)
                for (var i = 0; i < _pixels.Length; i += 4) (_pixels[i], _pixels[i + 2]) = (_pixels[i + 2], _pixels[i]);
        }
        // The same 5,357,376-byte buffer is handed over on every store, whether it was repainted
        // or not.
        _frames.Put(_pixels, TargetWidth, TargetHeight);
    }

    const int TargetWidth = Width * Scale, TargetHeight = Height * Scale;
    /// <summary>
    /// 192 DPI is twice the 96 DPI baseline, so drawing in logical units fills the doubled pixel
    /// size.
    /// </summary>
    readonly RenderTargetBitmap _target = new(new PixelSize(TargetWidth, TargetHeight), new Vector(192, 192));
    readonly byte[] _pixels = new byte[TargetWidth * TargetHeight * 4];

    /// <summary>
    /// Invariant culture and left-to-right flow keep text layout independent of the host's
    /// settings.
    /// </summary>
    static FormattedText Text(string text, double size, IBrush brush, FontWeight weight = FontWeight.Normal) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, weight), size, brush);

    void Paint(DrawingContext g)
    {
        var full = new Rect(0, 0, Width, Height);
        var wallpaper = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#1B2A4A"), 0),
                new GradientStop(Color.Parse("#3A2A5C"), 0.55),
                new GradientStop(Color.Parse("#7A3B58"), 1),
            },
        };
        // Page 0 is the home screen on the gradient wallpaper; any other page is the white notes
        // screen.
        g.FillRectangle(_phone.Page == 0 ? wallpaper : Brushes.White, full, 0);

        // The status bar and home indicator use white on the dark wallpaper and black on white.
        var onDark = _phone.Page == 0 ? Brushes.White : Brushes.Black;
        g.DrawText(Text(DateTime.Now.ToString("H:mm", CultureInfo.InvariantCulture), 16, onDark, FontWeight.SemiBold), new Point(28, 16));
        // The mark for the language the phone is set to.
        g.DrawText(Text(FakePhone.Languages[_phone.Language], 13, onDark, FontWeight.SemiBold), new Point(335, 18));

        if (_phone.Page == 0)
        {
            string[] names = { T("Телефон"), T("Сообщения"), T("Почта"), T("Карты"), T("Фото"), T("Камера"), T("Часы"), T("Погода"), T("Заметки"), T("Музыка"), T("Файлы"), T("Настройки") };
            string[] colors = { "#3ECF7A", "#34C759", "#4C9DFF", "#FFC857", "#FF6B5E", "#8E8E93", "#1D2229", "#5AC8FA", "#FFD60A", "#FF375F", "#0A84FF", "#636366" };
            for (var i = 0; i < names.Length; i++)
            {
                // Four columns 88 apart, rows 112 apart; for example, i = 5 sits at column 1, row
                // 1: x = 118, y = 242.
                var x = 30 + i % 4 * 88;
                var y = 130 + i / 4 * 112;
                g.DrawRectangle(new SolidColorBrush(Color.Parse(colors[i])), null, new Rect(x, y, 62, 62), 15, 15);
                var label = Text(names[i], 11, Brushes.White);
                // Centres the label under the 62-wide icon: x + 31 minus half the text width.
                g.DrawText(label, new Point(x + 31 - label.Width / 2, y + 68));
            }
            // The search field, which shows what has been typed.
            var bar = new Rect(40, 560, 313, 40);
            g.DrawRectangle(new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)), null, bar, 12, 12);
            var shown = _phone.Typed.Length > 0 ? _phone.Typed : T("Поиск");
            g.DrawText(Text(shown, 15, Brushes.White), new Point(bar.X + 14, bar.Y + 10));
        }
        else
        {
            // Notes: a scrolling list whose first entry shows what has been typed.
            g.DrawText(Text(T("Заметки"), 28, Brushes.Black, FontWeight.Bold), new Point(20, 56));
            // The clip spans y 100 to 812, keeping rows off the title and the bottom 40 units.
            using (g.PushClip(new Rect(0, 100, Width, Height - 140)))
            {
                var scroll = _phone.Scroll;
                for (var i = 0; i < 60; i++)
                {
                    // Scroll shifts all 60 rows, which sit 56 apart; with scroll = -560, row 10
                    // lands at y = 110, the top of the list.
                    var y = 110 + i * 56 + scroll;
                    if (y < 40 || y > Height) continue;
                    g.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#D0D0D5")), 1), new Point(20, y + 50), new Point(Width, y + 50));
                    g.DrawText(Text(F("Заметка {0}", i + 1), 16, Brushes.Black), new Point(20, y + 6));
                    g.DrawText(Text(i == 0 && _phone.Typed.Length > 0 ? _phone.Typed : T("Нет дополнительного текста"), 13, Brushes.Gray), new Point(20, y + 28));
                }
            }
        }

        if (_phone.ScreenKeyboard)
        {
            // The keyboard covers the bottom 300 units, from y = 552, over whichever page is
            // shown.
            var board = new Rect(0, Height - 300, Width, 300);
            g.FillRectangle(new SolidColorBrush(Color.Parse("#D1D4DA")), board);
            // Row r has 10 - r keys 38.5 apart, each row indented 18 more; row 0 ends at 6 +
            // 9×38.5 + 33 = 385.5.
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 10 - r; c++)
                    g.DrawRectangle(Brushes.White, null, new Rect(6 + r * 18 + c * 38.5, board.Y + 12 + r * 54, 33, 42), 5, 5);
        }

        // Home indicator, 134 wide from x = 129, near the centre of 393; a radius of half its
        // height rounds the ends.
        g.DrawRectangle(onDark, null, new Rect(129, Height - 13, 134, 5), 2.5, 2.5);

        // A drawn pointer: a ring at its position, smaller and darker while pressed.
        if (!_phone.IgnoresPointer)
        {
            // The pointer position is used directly as a point in the scene's logical units.
            var p = new Point(_phone.PointerX, _phone.PointerY);
            var r = _phone.Pressed ? 11 : 14;
            g.DrawEllipse(new SolidColorBrush(Color.FromArgb(_phone.Pressed ? (byte)192 : (byte)128, 110, 110, 118)),
                new Pen(new SolidColorBrush(Color.FromArgb(176, 255, 255, 255)), 1.5), p, r, r);
        }
    }

    /// <summary>
    /// Stopping the timer ends all further drawing and storing of frames; the render target is
    /// let go with it.
    /// </summary>
    public void Dispose() { _timer.Stop(); _target.Dispose(); }
}
