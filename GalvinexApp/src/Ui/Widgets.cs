/*
 * Builds small Avalonia controls that take their colours from Look, so the views that call these
 * methods share one style. Each call returns a new, unparented control for the caller to place in
 * its own layout.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Galvinex.App.Ui;

// Small builders shared by the desktop views, so every screen looks the same.
static class Widgets
{
    /// <summary>
    /// When no brush is given, the text uses Look.Text. Wrapping is on, so a long label breaks onto
    /// more lines rather than running past its container.
    /// </summary>
    public static TextBlock Text(string text, double size = 13,
        IBrush? brush = null, FontWeight weight = FontWeight.Normal) =>
        new() { Text = text, FontSize = size, Foreground = brush ?? Look.Text, FontWeight = weight, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// A flat rounded button — primary is the one filled with the accent colour; one that is not
    /// filled shows only its border over what lies behind it.
    /// </summary>
    public static Button Button(string text, Action clicked, bool primary = false, bool filled = true)
    {
        // A primary button uses Look.Accent for both fill and border, so its edge blends in.
        // Focusable is false, so keyboard focus never lands on it.
        var b = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 13, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap },
            Background = primary ? Look.Accent : filled ? Look.Button : Brushes.Transparent,
            Foreground = primary ? Look.OnAccent : Look.Text,
            BorderBrush = primary ? Look.Accent : Look.ButtonBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 7),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Focusable = false,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The sender and event arguments are dropped, so a callback shared by several buttons
        // cannot tell which one was clicked.
        b.Click += (_, _) => clicked();
        return b;
    }

    /// <summary>A small coloured presence/status dot.</summary>
    public static Ellipse Dot(IBrush brush, double size = 10) => new()
    {
        Width = size, Height = size, Fill = brush,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>A 1px divider in the line colour, with gutter margins.</summary>
    public static Border Separator() => new() { Height = 1, Background = Look.Line, Margin = new Thickness(0, 6) };
}
