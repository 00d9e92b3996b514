/*
 * Holds the design palette in one static class. Each colour is parsed once from hex into a Color,
 * then wrapped in an immutable brush that controls can share. Two width constants sit alongside;
 * SidePanel takes its Width from PanelWidth.
 */
using Avalonia.Media;

namespace Galvinex.App.Ui;

/// <summary>The design's colours and sizes. One place, so the window and the panels match.</summary>
internal static class Look
{
    /// <summary>
    /// Each "#RRGGBB" string parses to a fully opaque Color. The brushes below are built from these
    /// fields, so changing a value here also changes its brush.
    /// </summary>
    public static readonly Color BackgroundColor = Color.Parse("#14171C");
    public static readonly Color PanelColor = Color.Parse("#1D2229");
    public static readonly Color LineColor = Color.Parse("#2C333D");
    public static readonly Color TextColor = Color.Parse("#E8ECF1");
    public static readonly Color MutedColor = Color.Parse("#9AA5B3");
    public static readonly Color AccentColor = Color.Parse("#4C9DFF");
    public static readonly Color GoodColor = Color.Parse("#3ECF7A");
    public static readonly Color BadColor = Color.Parse("#FF6B5E");
    public static readonly Color WarnColor = Color.Parse("#FFC857");
    public static readonly Color ButtonColor = Color.Parse("#2A313B");
    public static readonly Color ButtonBorderColor = Color.Parse("#3A4350");
    public static readonly Color ButtonHoverColor = Color.Parse("#333B47");
    public static readonly Color OnAccentColor = Color.Parse("#06203F");

    // The design's colours are frozen here once and shared by every control.
    public static readonly IBrush Background = new SolidColorBrush(BackgroundColor, 1).ToImmutable();
    public static readonly IBrush Panel = new SolidColorBrush(PanelColor, 1).ToImmutable();
    public static readonly IBrush Line = new SolidColorBrush(LineColor, 1).ToImmutable();
    public static readonly IBrush Text = new SolidColorBrush(TextColor, 1).ToImmutable();
    public static readonly IBrush Muted = new SolidColorBrush(MutedColor, 1).ToImmutable();
    public static readonly IBrush Accent = new SolidColorBrush(AccentColor, 1).ToImmutable();
    public static readonly IBrush Good = new SolidColorBrush(GoodColor, 1).ToImmutable();
    public static readonly IBrush Bad = new SolidColorBrush(BadColor, 1).ToImmutable();
    public static readonly IBrush Warn = new SolidColorBrush(WarnColor, 1).ToImmutable();
    public static readonly IBrush Button = new SolidColorBrush(ButtonColor, 1).ToImmutable();
    public static readonly IBrush ButtonBorder = new SolidColorBrush(ButtonBorderColor, 1).ToImmutable();
    public static readonly IBrush ButtonHover = new SolidColorBrush(ButtonHoverColor, 1).ToImmutable();
    public static readonly IBrush OnAccent = new SolidColorBrush(OnAccentColor, 1).ToImmutable();
    /// <summary>
    /// Shade has the same RGB as BackgroundColor (0x14, 0x17, 0x1C = 20, 23, 28) but alpha 216 of
    /// 255, about 85% opaque, so content behind it shows faintly through.
    /// </summary>
    public static readonly IBrush Shade = new SolidColorBrush(Color.FromArgb(216, 20, 23, 28), 1).ToImmutable();

    public const double ColumnWidth = 56;

    /// <summary>The width of the panel that opens from the right.</summary>
    public const double PanelWidth = 300;
}
