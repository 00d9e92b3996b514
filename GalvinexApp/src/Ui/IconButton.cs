/*
 * Provides a hand-drawn round button and its icon set. IconButton tracks hover, press and lit
 * state and repaints on each change. It calls Clicked on the release of a left press that began on
 * it and ends inside it. Render draws the circle and hands a centred square to Icons.Draw, which
 * lays out each Sign in unit coordinates inside that square.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using static System.Math;

namespace Galvinex.App.Ui;

/// <summary>A small round button, drawn by hand.</summary>
internal sealed class IconButton : Control
{
    /// <summary>
    /// Hover, pressed and lit flags; every change is followed by InvalidateVisual so that Render
    /// sees it.
    /// </summary>
    private bool _over, _down, _lit;
    private IBrush? _lightBrush;

    public IconButton(Sign icon, string tip, Action clicked)
    {
        Sign = icon;
        Clicked = clicked;
        // Fixed at 44 by 44, so Render gets a radius of 21 and an icon square about 28.6 wide.
        Width = Height = 44;
        // Pointer buttons do not take the keyboard's focus.
        Focusable = false;
        Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(this, tip);
        ToolTip.SetShowDelay(this, 350);
    }

    public Sign Sign { get; }

    /// <summary>The fill of the light sign; null — the sign's own colour.</summary>
    public IBrush? LightBrush
    {
        get => _lightBrush;
        set
        {
            // Skips the repaint when the same brush is set again; among the icons, only Sign.Light
            // uses it.
            if (_lightBrush == value) return;
            _lightBrush = value;
            InvalidateVisual();
        }
    }

    public Action Clicked { get; }

    /// <summary>A lit button is drawn in the accent colour.</summary>
    public bool Lit { get { return _lit; } set { if (_lit == value) return; _lit = value; InvalidateVisual(); } }

    public string Tip { set => ToolTip.SetTip(this, value); }

    public override void Render(DrawingContext g)
    {
        Rect r = new(Bounds.Size);
        Point c = r.Center;
        // Subtracting one keeps the outline within the bounds: 44 wide gives radius 21.
        double radius = Min(r.Width, r.Height) / 2 - 1;
        // Pressed wins over hover: a pressed button is filled with the border colour.
        IBrush back = _down ? Look.ButtonBorder : _over ? Look.ButtonHover : Look.Button;
        g.DrawEllipse(back, new Pen(_lit ? Look.Accent : Look.ButtonBorder, _lit ? 1.6 : 1), c, radius, radius);
        // The icon square is 1.36 times the radius and centred: radius 21 gives a 28.56 square
        // whose corner is 14.28 left of and above the centre.
        double glyph = radius * 1.36;
        Icons.Draw(g, Sign, new Point(c.X - glyph / 2, c.Y - glyph / 2), glyph, _lit ? Look.Accent : Look.Text, _lightBrush);
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    { base.OnPointerEntered(e); _over = true; InvalidateVisual(); }

    protected override void OnPointerExited(PointerEventArgs e)
    { base.OnPointerExited(e); _over = _down = false; InvalidateVisual(); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only the left button starts a press; marking it handled keeps the press from bubbling to
        // parent controls.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _down = true;
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        bool wasDown = _down;
        _down = false;
        InvalidateVisual();
        // Clicks only when this control saw the press and the pointer is still inside its bounds
        // at release.
        if (wasDown && new Rect(Bounds.Size).Contains(e.GetPosition(this)))
        {
            e.Handled = true;
            Clicked();
        }
    }
}

/// <summary>The button icons, all drawn by hand.</summary>
internal static class Icons
{
    /// <summary>Draws an icon into a square of the given size and colour.</summary>
    public static void Draw(DrawingContext g, Sign icon, Point origin, double size, IBrush brush, IBrush? fill = null)
    {
        // Maps unit coordinates to the square: with size 28.56, At(0.5, 0.5) is 14.28 right of and
        // below origin.
        Point At(double x, double y) => new Point(origin.X + x * size, origin.Y + y * size);
        // The stroke grows with the icon but never falls below 1.6; size 28.56 gives about 2.2.
        Pen pen = new Pen(brush, Max(1.6, size / 13), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        // A Sign with no case here draws nothing.
        switch (icon)
        {
            case Sign.Home: // a roof over walls with a door
                StreamGeometry home = new StreamGeometry();
                using (StreamGeometryContext h = home.Open())
                {
                    h.BeginFigure(At(0.14, 0.50), false); h.LineTo(At(0.50, 0.17)); h.LineTo(At(0.86, 0.50));
                    h.EndFigure(false);
                    h.BeginFigure(At(0.24, 0.44), false);
                    h.LineTo(At(0.24, 0.83)); h.LineTo(At(0.76, 0.83)); h.LineTo(At(0.76, 0.44));
                    h.EndFigure(false);
                    h.BeginFigure(At(0.43, 0.83), false);
                    h.LineTo(At(0.43, 0.60)); h.LineTo(At(0.57, 0.60)); h.LineTo(At(0.57, 0.83));
                    h.EndFigure(false);
                }
                g.DrawGeometry(null, pen, home);
                break;
            case Sign.Globe: // a circle, a meridian as an ellipse, the equator and two parallel lines
                Point globeCenter = At(0.5, 0.5);
                double globeRadius = size * 0.34;
                g.DrawEllipse(null, pen, globeCenter, globeRadius, globeRadius);
                g.DrawEllipse(null, pen, globeCenter, globeRadius * 0.45, globeRadius);
                g.DrawLine(pen, At(0.16, 0.5), At(0.84, 0.5));
                Pen weak = new Pen(brush, pen.Thickness * 0.8, lineCap: PenLineCap.Round);
                g.DrawLine(weak, At(0.22, 0.33), At(0.78, 0.33));
                g.DrawLine(weak, At(0.22, 0.67), At(0.78, 0.67));
                break;
            case Sign.Keyboard:
                Rect board = new Rect(At(0.12, 0.27), At(0.88, 0.73));
                g.DrawRectangle(null, pen, board, size * 0.07, size * 0.07);
                double dot = size * 0.035;
                // Five key dots from x 0.25 to 0.75 in the top row, and four in the second row
                // shifted right by 0.06 so they sit between the top ones.
                for (int i = 0; i < 5; i++)
                {
                    g.DrawEllipse(brush, null, At(0.25 + i * 0.125, 0.40), dot, dot);
                    if (i < 4) g.DrawEllipse(brush, null, At(0.31 + i * 0.125, 0.50), dot, dot);
                }
                g.DrawLine(pen, At(0.34, 0.61), At(0.66, 0.61));
                break;
            case Sign.Camera:
                Rect body = new Rect(At(0.13, 0.32), At(0.87, 0.78));
                g.DrawRectangle(null, pen, body, size * 0.07, size * 0.07);
                g.DrawLine(pen, At(0.38, 0.32), At(0.44, 0.22));
                g.DrawLine(pen, At(0.44, 0.22), At(0.56, 0.22));
                g.DrawLine(pen, At(0.56, 0.22), At(0.62, 0.32));
                g.DrawEllipse(null, pen, At(0.5, 0.55), size * 0.13, size * 0.13);
                break;
            case Sign.Light:
                // The fill, when given, replaces the sign's colour; the ring around the disc is
                // stroked in a faded copy of it.
                g.DrawEllipse(fill ?? brush, null, At(0.5, 0.5), size * 0.19, size * 0.19);
                g.DrawEllipse(null, new Pen(fill ?? brush, 1.2) { Brush = Faded(fill ?? brush) }, At(0.5, 0.5), size * 0.30, size * 0.30);
                break;
            case Sign.Gear: // three sliders with their knobs
                for (int i = 0; i < 3; i++)
                {
                    double yLine = 0.30 + i * 0.20;
                    g.DrawLine(pen, At(0.18, yLine), At(0.82, yLine));
                    // The knobs are filled with the panel colour so the slider line does not show
                    // through; the middle knob sits left and the others right.
                    g.DrawEllipse(Look.Panel, pen, At(i == 1 ? 0.36 : 0.64, yLine), size * 0.075, size * 0.075);
                }
                break;
            case Sign.Close: // an ordinary × — the page button for leaving the page
                g.DrawLine(pen, At(0.30, 0.30), At(0.70, 0.70));
                g.DrawLine(pen, At(0.70, 0.30), At(0.30, 0.70));
                break;
        }
    }

    /// <summary>
    /// Keeps a solid brush's colour at alpha 85 of 255, about a third; any other brush is returned
    /// unchanged.
    /// </summary>
    private static IBrush Faded(IBrush brush) => brush is ISolidColorBrush s
        ? new SolidColorBrush(Color.FromArgb(85, s.Color.R, s.Color.G, s.Color.B))
        : brush;
}
