/*
 * Polls a shared frame store, copies each new frame into a writeable bitmap and draws it scaled to
 * fit and centred, adding an outline while keys go to the phone, a drawn pointer ring and a timed
 * notice. Refresh has to be called repeatedly from outside: it clears an expired notice, tracks
 * whether the store has a picture, and hands the last seen sequence and Copy to the store's Read,
 * repainting only when the returned sequence differs. Pointer events are mapped through
 * PictureRect to 0..32767 on each axis and passed to Input with their button. TakeKeyboard and
 * DropKeyboard switch Typing and tell Input.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Galvinex.Core.Input;
using Galvinex.Core.Screen;
using HidDescriptors = Galvinex.Core.Hid.HidDescriptors;

namespace Galvinex.App.Ui;

/// <summary>
/// The phone's picture, scaled to fit the control, and the input it takes.
/// </summary>
internal sealed class PictureView : Control, IPhoneSurface
{
    private readonly FrameStore _frames;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Sequence of the last frame taken from the store; Refresh compares Read's result against it
    /// to decide whether anything new arrived.
    /// </summary>
    private long _seen;
    private bool _pointerVisible;
    private bool _pointerDown;
    private Point _mouse;
    private string? _tip;
    /// <summary>
    /// Environment.TickCount64 value after which the notice is dropped; it is checked only in
    /// Refresh, so an expired notice stays until the next Refresh.
    /// </summary>
    private long _tipUntil;

    /// <summary>
    /// Whether the store holds a picture. Without one, the bitmap's last picture is not drawn.
    /// </summary>
    private bool _hasPicture;

    public PictureView(FrameStore frames)
    {
        _frames = frames;
        Focusable = true;
        ClipToBounds = true;
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.MediumQuality);
    }

    public PhoneInput? Input { get; set; }

    /// <summary>Turns the picture, its notices and its input on.</summary>
    public bool Live { get; set; }

    public bool Typing { get; private set; }

    public event Action<int, int>? ShapeChanged;
    public event Action? TypingChanged;

    public void Refresh()
    {
        long now = Environment.TickCount64;
        if (_tip is not null && now >= _tipUntil) { _tip = null; InvalidateVisual(); }

        // A width of zero means the store holds no picture; _seen still follows the store's
        // sequence so a later Read starts from the current value.
        if (_frames.Size.W == 0)
        {
            if (_hasPicture) { _hasPicture = false; InvalidateVisual(); }
            _seen = _frames.Sequence;
            return;
        }

        // A result equal to _seen means no newer frame, so nothing is repainted.
        long sequence = _frames.Read(_seen, Copy);
        if (sequence == _seen)
            return;

        _seen = sequence;
        _hasPicture = true;
        InvalidateVisual();
    }

    private unsafe void Copy(nint pixels, int width, int height, int stride)
    {
        // The bitmap is rebuilt only when the frame size changes, so ShapeChanged fires once per
        // new size rather than once per frame.
        if (_bitmap is null || _bitmap.PixelSize.Width != width || _bitmap.PixelSize.Height != height)
        {
            _bitmap?.Dispose();
            _bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            ShapeChanged?.Invoke(width, height);
        }

        using ILockedFramebuffer locked = _bitmap.Lock();
        // Rows are copied one at a time because the source stride and the bitmap's RowBytes can
        // differ; copying the smaller width stays inside both rows, and offsets use long so row
        // times stride cannot overflow int on large frames.
        int rowBytes = Math.Min(stride, locked.RowBytes);
        for (int row = 0; row < height; row++)
        {
            Buffer.MemoryCopy((void*)(pixels + row * (long)stride),
                (void*)(locked.Address + row * (long)locked.RowBytes), rowBytes, rowBytes);
        }
    }

    /// <summary>Where the picture is drawn: the bitmap scaled to fit the control and centred in it.</summary>
    public Rect PictureRect
    {
        get
        {
            Rect area = new(Bounds.Size);
            // An empty rect (width 0) tells Render and PlaceOf there is nothing to draw or hit.
            if (_bitmap is null || !_hasPicture || area.Width < 2 || area.Height < 2)
                return default;
            // For a 1080x2400 bitmap in an 800x600 control the scales are about 0.741 and 0.25;
            // the smaller gives 270x600, placed at x (800-270)/2 = 265, y 0.
            double scale = Math.Min(area.Width / _bitmap.PixelSize.Width, area.Height / _bitmap.PixelSize.Height);
            double width = _bitmap.PixelSize.Width * scale;
            double height = _bitmap.PixelSize.Height * scale;
            return new Rect((area.Width - width) / 2, (area.Height - height) / 2, width, height);
        }
    }

    public override void Render(DrawingContext g)
    {
        Rect bounds = new(Bounds.Size);
        g.FillRectangle(Look.Background, bounds);

        Rect picture = PictureRect;
        if (Live && _bitmap is not null && picture.Width > 0)
        {
            g.DrawImage(_bitmap, new Rect(0, 0, _bitmap.PixelSize.Width, _bitmap.PixelSize.Height), picture);
            if (Typing)
                g.DrawRectangle(null, new Pen(Look.Accent, 2), picture.Deflate(1));
            if (_pointerVisible)
            {
                // The ring is clamped to the picture's edges so it stays on the picture when the
                // mouse is outside it; a pressed ring is smaller and filled, and a wide dark pen
                // under a thin white one keeps it visible on any background.
                Point p = new(Math.Clamp(_mouse.X, picture.Left, picture.Right), Math.Clamp(_mouse.Y, picture.Top, picture.Bottom));
                double size = _pointerDown ? 9 : 11;
                g.DrawEllipse(_pointerDown ? new SolidColorBrush(Color.FromArgb(153, 76, 157, 255), 1) : null,
                    new Pen(new SolidColorBrush(Color.FromArgb(176, 0, 0, 0), 1), 3.5), p, size, size);
                g.DrawEllipse(null, new Pen(Brushes.White, 1.6), p, size, size);
            }
        }
        if (_tip is not null && Live)
            DrawTip(g, bounds, _tip);
    }

    private static void DrawTip(DrawingContext g, Rect bounds, string tip)
    {
        FormattedText text = new(tip, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Typeface.Default, 13, Look.Text)
        { MaxTextWidth = Math.Max(60, bounds.Width - 44), TextAlignment = TextAlignment.Center };
        // Text wraps at the control width minus 44 (at least 60); the box adds 28 of padding, is
        // capped at the width minus 16 and sits 12 from the top. The text is placed by its
        // MaxTextWidth area, inside which it is centred.
        double width = Math.Min(bounds.Width - 16, text.WidthIncludingTrailingWhitespace + 28);
        Rect box = new((bounds.Width - width) / 2, 12, width, text.Height + 14);
        g.DrawRectangle(Look.Shade, new Pen(Look.Line), box, 10, 10);
        g.DrawText(text, new Point(box.X + (box.Width - text.MaxTextWidth) / 2,
            box.Y + (box.Height - text.Height) / 2));
    }

    public void Tip(string text, int milliseconds = 3000)
    {
        // A new notice replaces any current one and restarts the timer.
        _tip = text;
        _tipUntil = Environment.TickCount64 + milliseconds;
        InvalidateVisual();
    }

    // --- input --------------------------------------------------------------

    private Place PlaceOf(Point p)
    {
        Rect picture = PictureRect;
        // Without a picture the place is outside at 0,0. Otherwise positions are clamped, so a
        // point off the picture maps to the nearest edge with inside false. Example: picture at x
        // 265, width 270, mouse at x 400 gives 0.5 * 32767 = 16383.5, rounded to even 16384.
        if (!Live || picture.Width <= 0)
            return new Place(false, 0, 0);
        bool inside = picture.Contains(p);
        int x = (int)Math.Round(Math.Clamp((p.X - picture.X) / picture.Width, 0, 1) * HidDescriptors.AbsoluteMax);
        int y = (int)Math.Round(Math.Clamp((p.Y - picture.Top) / picture.Height, 0, 1) * HidDescriptors.AbsoluteMax);
        return new Place(inside, x, y);
    }

    /// <summary>
    /// Moves and any other button kinds give Other.
    /// </summary>
    private static PointerButton ButtonOf(PointerUpdateKind kind) => kind switch
    {
        PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.LeftButtonReleased => PointerButton.Left,
        PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => PointerButton.Right,
        PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => PointerButton.Middle,
        _ => PointerButton.Other
    };

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        _mouse = e.GetPosition(this);
        Input?.PointerMove(PlaceOf(_mouse));
        if (_pointerVisible) InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        Input?.PointerLeave();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _mouse = e.GetPosition(this);
        PointerPointProperties properties = e.GetCurrentPoint(this).Properties;
        PointerButton button = ButtonOf(properties.PointerUpdateKind);
        // While the keys are not taken, Control with a left press stands in for a right press.
        if (button == PointerButton.Left && e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && !Typing)
            button = PointerButton.Right;
        // Marking the event handled stops it travelling to parent controls.
        Input?.PointerDown(PlaceOf(_mouse), button);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _mouse = e.GetPosition(this);
        // A move is sent first so the phone gets the final position before the button goes up; the
        // released button comes from the one that began the press.
        Input?.PointerMove(PlaceOf(_mouse));
        Input?.PointerUp(ButtonOf(e.InitialPressMouseButton switch
        {
            MouseButton.Left => PointerUpdateKind.LeftButtonReleased,
            MouseButton.Right => PointerUpdateKind.RightButtonReleased,
            MouseButton.Middle => PointerUpdateKind.MiddleButtonReleased,
            _ => PointerUpdateKind.Other
        }));
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture ends any touch in progress, since no release will arrive.
        Input?.EndTouch();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        _mouse = e.GetPosition(this);
        // Only the vertical wheel delta is passed on.
        Input?.Wheel(PlaceOf(_mouse), e.Delta.Y);
        e.Handled = true;
    }

    public void ShowPointer(bool visible, bool down)
    {
        // Does nothing when unchanged; while the drawn ring shows, the system cursor is hidden.
        if (_pointerVisible == visible && _pointerDown == down)
            return;
        _pointerVisible = visible;
        _pointerDown = down;
        Cursor = visible ? new Cursor(StandardCursorType.None) : Cursor.Default;
        InvalidateVisual();
    }

    public void TakeKeyboard()
    {
        // Focus is taken on every call, but Input is told only when Typing actually changes.
        Focus(NavigationMethod.Unspecified);
        if (Typing) return;
        Typing = true;
        Input?.PictureGotKeyboard();
    }

    public void DropKeyboard()
    {
        // Focus is left as it is; only Typing and Input change.
        if (!Typing) return;
        Typing = false;
        Input?.PictureLostKeyboard();
    }

    public void InputStateChanged()
    {
        // Repaints for the Typing outline and lets listeners react to the new input state.
        InvalidateVisual();
        TypingChanged?.Invoke();
    }
}
