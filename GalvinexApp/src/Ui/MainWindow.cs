/*
 * Builds the phone window and keeps it current: a live picture of the phone screen with a centred
 * card and a bottom band laid over it, a column of action buttons, and a side panel. A 33 ms timer
 * repaints the picture. A 500 ms timer runs UpdateSituation, which reads the picture source, the
 * Bluetooth HID status, the crash guard and the watch, asks Situations.Tell what to show, and from
 * that drives the card, band, status light, panel, guard marks, keep-awake pulses and following
 * the Mac's input language. Keys are caught on their way in and forwarded through PhoneInput while
 * the picture is typing into the phone. Buttons go through Apply and a few setters that also write
 * Settings, and closing stops both timers, saves the window place and disposes the input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Galvinex.Core;
using Galvinex.Core.App;
using Galvinex.Core.Hid;
using Galvinex.Core.Input;
using Galvinex.Core.Screen;

namespace Galvinex.App.Ui;

internal sealed class MainWindow : Window
{
    public Parts Parts { get; }

    // The situation now on screen, for the report button to read.
    public Situation Situation { get; private set; }

    /// <summary>
    /// Draws the frames and holds the typing state; its Live and hit-test flags are set again on
    /// every status tick.
    /// </summary>
    private readonly PictureView _picture;
    /// <summary>
    /// Turns clicks, wheel and keys into HID reports; it is built with a factory of dispatcher
    /// one-shot timers (UiOneShot below).
    /// </summary>
    private readonly PhoneInput _input;
    /// <summary>
    /// Its open width is counted here as a fixed 300 in every window-width sum.
    /// </summary>
    private readonly SidePanel _panel;

    // The buttons that stay shown.
    private readonly IconButton _home, _language, _keyboard, _camera, _light, _more;

    // The reason and the way out.
    private readonly Border _card, _banner;
    private readonly TextBlock _cardTitle, _cardText, _bannerText;
    private readonly Button _cardButton, _bannerButton;
    private readonly ProgressBar _cardBusy;
    private readonly IconButton _bannerClose;

    /// <summary>
    /// Kept from the last ShowCard and ShowBanner, so the two button handlers, bound once in the
    /// constructor, apply whatever Fix value is on screen when clicked.
    /// </summary>
    private Fix _cardFix, _bannerFix;
    private readonly DispatcherTimer _frameTimer, _statusTimer;
    /// <summary>
    /// Physical keys seen pressed while typing; a failed Add of the same key marks an auto-repeat.
    /// It is emptied when the window loses focus, so no key stays counted as held.
    /// </summary>
    private readonly HashSet<PhysicalKey> _keysDown = new();

    // The picture's width: wide enough for touch, or exactly the one the window was left at.
    private double _pictureWidth;

    /// <summary>
    /// Tick when the picture source last entered Opening; Situations gets the time since it.
    /// </summary>
    private long _openingSince;
    /// <summary>
    /// Previous picture-source state, so each change is logged once.
    /// </summary>
    private ScreenState _lastScreen;
    /// <summary>
    /// Previous values, so the code under them runs only on a change, not on every tick.
    /// </summary>
    private bool _wasConnected, _wasLive;
    private bool _typingBeforeLeaving;

    /// <summary>
    /// Set once closing starts; UpdateSituation returns at once after that.
    /// </summary>
    private bool _closing;

    // When the last keep-awake pulse went: one every ten seconds while connected is enough, and
    // cheap enough to do always.
    private long _keepAwakeAt;

    /// <summary>
    /// Tick of the last change of the Bluetooth link.
    /// </summary>
    private long _connectedSince;
    /// <summary>
    /// Tick of the last change of live; TendMarks waits 3000 ms past it before the picture counts
    /// as steady.
    /// </summary>
    private long _liveSince;

    // The language light comes on a moment, so a pressing can be seen.
    private long _languageLitUntil;

    /// <summary>
    /// Multiplied by the scroll speed setting: on macOS a speed of 1.5 gives 75 points per wheel
    /// unit, elsewhere 150.
    /// </summary>
    private static readonly double PointsPerWheelUnit = OperatingSystem.IsMacOS() ? 50 : 100;

    /// <summary>
    /// True while a source is entered in the crash guard by the connection or opening step, so each
    /// Enter is matched by one Leave.
    /// </summary>
    private bool _bluetoothMark, _pictureMark;

    /// <summary>
    /// Last input source read from the Mac; null until the first reading.
    /// </summary>
    private string _macInputSource;
    private bool _languageDue, _bluetoothStarting, _pictureStarting;
    private bool _bluetoothSettled;
    /// <summary>
    /// When the current connection was marked; the mark is held 5000 ms past it.
    /// </summary>
    private long _connectedMarkAt;
    private bool _typingTipShown;

    /// <summary>
    /// Wires the parts together, builds the layout, hooks the window events and places the window,
    /// then starts both timers and runs one UpdateSituation so the first view does not wait half a
    /// second.
    /// </summary>
    public MainWindow(Parts parts)
    {
        Parts = parts;
        Title = "Galvinex iPhone";
        Background = Look.Background;
        MinWidth = 260; MinHeight = 380;
        UseLayoutRounding = true;

        _picture = new PictureView(parts.Frames);
        _input = new PhoneInput(parts.Hid, parts.Log.Write, _picture,
            (milliseconds, elapsed) => new UiOneShot(milliseconds, elapsed));
        // The picture and the input refer to each other, so this link is set once both exist.
        _picture.Input = _input;
        _picture.ShapeChanged += OnShapeChanged;
        _picture.TypingChanged += OnTypingChanged;
        _input.ScrollPointsPerUnit = PointsPerWheelUnit * parts.Settings.ScrollSpeed;

        // A press reaches the watch only while the HID status says the pointer is ready, so
        // presses that could not reach the phone are not counted.
        _input.Acted += () => { if (parts.Hid.GetStatus().PointReady) parts.Watch.Pressed(Environment.TickCount64); };

        parts.Hid.Nudged += () => parts.Watch.Nudged(Environment.TickCount64);

        // A frame from the phone says it is there, and that the tap reached it.
        parts.Frames.Changed += now => parts.Watch.Changed(now);

        // The key was answered by this program, so the toggle must not be undone.
        _input.OwnLanguageKey = () => _languageDue = false;

        // Asked before a key goes to the phone; it answers true once for a pending Mac change
        // while following is on, and clears the flag so the switch is sent only once.
        _input.SwitchDueBeforeKey = () =>
        {
            if (!_languageDue || !parts.Settings.PhoneLanguageFollowsMac) return false;
            _languageDue = false;
            return true;
        };

        // The card that centres on a blank grey window.
        _cardTitle = Widgets.Text(string.Empty, 17, weight: FontWeight.SemiBold);
        _cardTitle.TextAlignment = TextAlignment.Center;
        _cardText = Widgets.Text(string.Empty, 13, Look.Muted);
        _cardText.TextAlignment = TextAlignment.Center;
        _cardBusy = new ProgressBar { IsIndeterminate = true, Height = 3, MinWidth = 60, Width = 120,
            Foreground = Look.Accent, Background = Look.Line };
        // The lambda reads _cardFix at click time, not at construction.
        _cardButton = Widgets.Button(string.Empty, () => Apply(_cardFix), primary: true);
        _cardButton.HorizontalAlignment = HorizontalAlignment.Center;

        _card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 300, Margin = new Thickness(18),
            Child = new StackPanel
            {
                Spacing = 12,
                Children = { _cardTitle, _cardText, _cardBusy, _cardButton },
            },
        };

        // The thin band over a picture that still shows.
        _bannerText = Widgets.Text(string.Empty, 12.5);
        _bannerText.VerticalAlignment = VerticalAlignment.Center;
        _bannerButton = Widgets.Button(string.Empty, () => Apply(_bannerFix), primary: true);
        _bannerButton.Padding = new Thickness(10, 5);
        _bannerButton.Margin = new Thickness(8, 0, 0, 0);
        _bannerButton.VerticalAlignment = VerticalAlignment.Center;
        // Hiding asks the watch to dismiss, then refreshes at once rather than waiting up to 500
        // ms for the timer.
        _bannerClose = new IconButton(Sign.Close, Lang.T("Скрыть"), () => { parts.Watch.Dismiss(); UpdateSituation(); })
        { Width = 26, Height = 26, Margin = new Thickness(6, 0, 0, 0) };

        // A DockPanel docks its children in the order they are added: the close button goes to the
        // far right, the action button to its left, and the text, added last, fills what is left.
        var bannerRow = new DockPanel();
        DockPanel.SetDock(_bannerClose, Dock.Right);
        DockPanel.SetDock(_bannerButton, Dock.Right);
        bannerRow.Children.Add(_bannerClose);
        bannerRow.Children.Add(_bannerButton);
        bannerRow.Children.Add(_bannerText);

        _banner = new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8),
            Padding = new Thickness(12, 8, 8, 8), CornerRadius = new CornerRadius(12),
            Background = Look.Shade, BorderBrush = Look.Line, BorderThickness = new Thickness(1),
            Child = bannerRow, IsVisible = false,
        };

        // The picture first and the two above it afterwards, so a click that lands on the card is
        // not the one that reaches the telephone screen underneath.
        var overlay = new Panel { Children = { _picture, _card, _banner } };

        // The column of buttons, four at the top and two at the bottom.
        _home = new IconButton(Sign.Home, Lang.T("Домой"), () =>
        {
            // Home() reports false when it did not send; the tip then says so instead of the press
            // being silently lost.
            if (!_input.Home()) _picture.Tip(Lang.T("Третье «Домой» подряд пропущено"), 3000);
        });
        _language = new IconButton(Sign.Globe, Lang.T("Язык iPhone"), SwitchLanguage);
        _keyboard = new IconButton(Sign.Keyboard, Lang.T("Клавиатура на экране iPhone"), () =>
        {
            _input.PhoneKeyboard();
            _picture.Tip(Lang.T("Клавиатура iPhone"), 3000);
        });
        _camera = new IconButton(Sign.Camera, Lang.T("Снимок экрана iPhone"), TakeScreenshot);
        _light = new IconButton(Sign.Light, Lang.T("Диагностика"), () => TogglePanel(PanelPage.Diagnostics));
        _more = new IconButton(Sign.Gear, Lang.T("Ещё"), () => TogglePanel(PanelPage.More));

        var upper = new StackPanel { Spacing = 8, Margin = new Thickness(0, 10, 0, 0),
            Children = { _home, _language, _keyboard, _camera } };
        var lower = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 10),
            Children = { _light, _more } };

        // The lower pair is docked to the bottom and the upper four fill the rest but sit at its
        // top.
        var bottom = new DockPanel();
        DockPanel.SetDock(lower, Dock.Bottom);
        bottom.Children.Add(lower);
        bottom.Children.Add(upper);
        foreach (var b in new[] { _home, _language, _keyboard, _camera, _light, _more }) b.HorizontalAlignment = HorizontalAlignment.Center;
        upper.VerticalAlignment = VerticalAlignment.Top;

        // The button column, whose width is added in every window-width sum below.
        var buttons = new Border
        {
            Width = Look.ColumnWidth, Background = Look.Panel, BorderBrush = Look.Line, BorderThickness = new Thickness(1, 0, 0, 0),
            Child = bottom,
        };

        _panel = new SidePanel(this);

        // The picture takes whatever width is left; the button column and the panel size
        // themselves.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        Grid.SetColumn(overlay, 0); Grid.SetColumn(buttons, 1); Grid.SetColumn(_panel, 2);
        root.Children.Add(overlay); root.Children.Add(buttons); root.Children.Add(_panel);
        Content = root;

        // Keys are seen on their way in, before any control takes them.
        AddHandler(KeyDownEvent, OnKeyDownFirst, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKeyUpFirst, RoutingStrategies.Tunnel);

        // A click in the panel takes the keyboard back from the iPhone.
        _panel.AddHandler(PointerPressedEvent, (_, _) => _picture.DropKeyboard(), RoutingStrategies.Tunnel);

        // Typing in the iPhone is dropped when the window is left and taken back when it returns.
        Activated += (_, _) =>
        {
            // The same call is made when the picture source enters Opening and when the phone is
            // to be paired.
            Parts.Hid.CallBackAgain();
            if (_typingBeforeLeaving) _picture.TakeKeyboard();
            _typingBeforeLeaving = false;
        };
        Deactivated += (_, _) =>
        {
            // Remembered before the keyboard is dropped, so Activated can give it back.
            _typingBeforeLeaving = _picture.Typing;
            _keysDown.Clear();
            // Keys held when focus leaves would never get a release here, so the input lets them
            // go now.
            _input.WindowDeactivated();
            _picture.DropKeyboard();
        };

        Closing += (_, _) => OnClosingWindow();

        // Placed before the timers start, so the first tick sees the final size.
        PlaceWindow();

        // About 30 repaints a second at render priority, while the status check runs twice a
        // second at background priority.
        _frameTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render,
            (_, _) => _picture.Refresh());
        _statusTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
            (_, _) => UpdateSituation());
        _frameTimer.Start();
        _statusTimer.Start();
        UpdateSituation();
    }

    // --- window and panel ----------------------------------------------

    // Where the window was left, or one that fits the screen left to right.
    private void PlaceWindow()
    {
        // Window sizes come from the saved place or from the last picture shape, and each width is
        // picture width plus 56.
        var s = Parts.Settings;
        var (pw, ph) = s.PictureShape;
        // Aspect is height over width; without a saved shape, 780 / 2.168 = 359.8 gives a picture
        // 360 wide.
        var aspect = pw > 0 ? (double)ph / pw : 2.168;    // the last measured frame

        if (s.TryGetWindow(out var x, out var y, out var w, out var h))
        {
            // The saved width is the client width without the panel, so the picture is that minus
            // 56, at least 200; a saved 416 gives a 360 picture.
            _pictureWidth = Math.Max(200, w - Look.ColumnWidth);
            Width = _pictureWidth + Look.ColumnWidth; Height = h;
            Position = new PixelPoint(x, y);
            WindowStartupLocation = WindowStartupLocation.Manual;
        }
        else
        {
            Height = 780;
            _pictureWidth = Math.Round(Height / aspect);
            Width = _pictureWidth + Look.ColumnWidth;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // A window taller than the screen is shrunk to fit, and one left off the screen is brought back.
        Opened += (_, _) =>
        {
            var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (screen is null) return;

            // Working-area pixels divided by scaling give device-independent units, less 40 of
            // margin: 1600 pixels at scaling 2 give 760, so a 780 window shrinks to 760 and its
            // picture to 351.
            var fit = screen.WorkingArea.Height / screen.Scaling - 40;
            if (Height > fit)
            {
                Height = Math.Max(MinHeight, fit);
                _pictureWidth = Math.Round(Height / aspect);
                Width = _pictureWidth + Look.ColumnWidth + (_panel.IsVisible ? Look.PanelWidth : 0);
            }

            // The position held from another screen, or offscreen, when the screen has changed.
            var wa = screen.WorkingArea;
            // Position and working area are both in pixels; a window more than 50 left of the
            // area, or within 100 of its right or bottom edge, is moved near the top-left.
            if (Position.X < wa.X - 50 || Position.X > wa.Right - 100 || Position.Y < wa.Y || Position.Y > wa.Bottom - 100)
                Position = new PixelPoint(wa.X + 60, wa.Y + 30);
        };
    }

    // The picture names its own shape, so the window follows it.
    private void OnShapeChanged(int width, int height)
    {
        // Each new picture shape is logged and saved, and the window width follows it.
        Parts.Log.Write($"[view ] the picture is {width} x {height}");

        var (ow, oh) = Parts.Settings.PictureShape;
        // Saved before the check below, so the next start sizes the window from the new shape.
        Parts.Settings.PictureShape = (width, height);

        // The same shape with a window already placed leaves the window as it is.
        if (ow == width && oh == height && Parts.Settings.TryGetWindow(out _, out _, out _, out _)) return;

        var s = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // The widest picture that still fits: screen width less the button column, an open panel
        // and 40 of margin, or 1400 when no screen is known.
        var maximum = s is null ? 1400
            : s.WorkingArea.Width / s.Scaling - Look.ColumnWidth - (_panel.IsVisible ? Look.PanelWidth : 0) - 40;

        // The height stays; only the width follows the picture, clamped to leave the window on the screen.
        var aspect = (double)height / Math.Max(1, width);
        // The client height is used once laid out (over 100); before that the requested Height
        // stands in.
        var h = ClientSize.Height > 100 ? ClientSize.Height : Height;
        // Math.Max keeps the upper bound at least 200, as Math.Clamp throws when its minimum
        // exceeds its maximum. A height of 780 with a 1170 x 2532 frame gives 780 / 2.164 = 360.
        _pictureWidth = Math.Clamp(Math.Round(h / aspect), 200, Math.Max(200, maximum));
        Width = _pictureWidth + Look.ColumnWidth + (_panel.IsVisible ? Look.PanelWidth : 0);
    }

    public void ShowPanel(PanelPage page)
    {
        // Opens, switches or closes the panel while the picture keeps its width.
        var wasOpen = _panel.IsVisible;

        // The panel takes its width from this window, not the other way round: everything else
        // sizes itself, and only the picture can give. Its width is remembered before it appears,
        // or the answer would come already narrowed.
        if (wasOpen) _pictureWidth = Math.Max(200, ClientSize.Width - Look.ColumnWidth - Look.PanelWidth);
        else if (ClientSize.Width > 100) _pictureWidth = Math.Max(200, ClientSize.Width - Look.ColumnWidth);

        // Whether the panel is open is read back after Show rather than worked out from the page.
        _panel.Show(page);
        var isOpen = _panel.IsVisible;

        // The window grows or shrinks by the panel, so the picture keeps its width.
        if (wasOpen != isOpen) Width = _pictureWidth + Look.ColumnWidth + (isOpen ? Look.PanelWidth : 0);
        // Each button lights only for its own page, so both go dark for None or any other page.
        _more.Lit = page == PanelPage.More;
        _light.Lit = page == PanelPage.Diagnostics;
        // An open panel takes the keyboard back, so typing goes to the panel rather than the
        // phone.
        if (isOpen) _picture.DropKeyboard();
    }

    /// <summary>
    /// Choosing the page already shown closes the panel.
    /// </summary>
    private void TogglePanel(PanelPage page) => ShowPanel(_panel.Page == page ? PanelPage.None : page);

    // --- what the window shows -----------------------------------------

    private void UpdateSituation()
    {
        // Buttons and queued ticks can still call this after closing starts, when the input is
        // being disposed.
        if (_closing) return;

        var p = Parts;
        // Milliseconds since system start, the clock used by every time field in this class.
        var now = Environment.TickCount64;

        var screen = p.Screen.State;
        var hid = p.Hid.GetStatus();
        var guard = p.Guard;

        // A change of picture-source state is logged with its problem; entering Opening also
        // starts the opening clock.
        if (screen != _lastScreen)
        {
            p.Log.Write($"[view ] picture source: {_lastScreen} -> {screen}"
                + (p.Screen.Problem is { } m1 ? $" ({m1})" : string.Empty));
            if (screen == ScreenState.Opening)
            {
                _openingSince = now;
                p.Hid.CallBackAgain();
            }
            _lastScreen = screen;
        }

        // The picture is only shown while frames are still coming.
        var lastFrame = p.Frames.LastFrameAt;
        // -1 means no frame yet; a frame 1200 ms ago gives 1200, which is live while the source
        // runs, and 4000 or more is not.
        var stale = lastFrame == 0 ? -1 : now - lastFrame;
        var live = screen == ScreenState.Live && stale >= 0 && stale < Situations.StaleMs;

        var situation = Situations.Tell(new Facts(
            screen, p.Screen.Problem, p.Screen.DeviceName, stale,
            screen == ScreenState.Opening ? now - _openingSince : 0,
            guard.Tripped(Parts.PicturePart),
            hid,
            guard.Tripped(Parts.BluetoothPart),
            p.Watch.Get(now),
            p.Settings.PhoneWasConnected));
        // Kept for CopyReport and the panel.
        Situation = situation;

        TendMarks(screen, live, hid, now);

        // On a change of live the time is recorded; losing the picture also tells the input and
        // resets the watch.
        if (live != _wasLive)
        {
            _wasLive = live;
            _liveSince = now;

            // The picture going is the telephone screen going off or locking, which is when the
            // click is followed but the keys never arrive, until the screen is clicked once more.
            if (!live)
            {
                _input.PictureGone();
                p.Watch.Reset();
            }
        }

        // The picture only answers clicks while it is on the screen, so the windows opened on
        // top of it take them instead of sending the owner into his iPhone.
        _picture.Live = live;
        // With hit-testing off, clicks fall through to whatever lies under the picture.
        _picture.IsHitTestVisible = live;

        // While a card is up, only some bands show with it.
        ShowCard(situation.Card);
        // A live picture shows the band as given, and so does one with no card; under a card the
        // band is filtered by BannerUnderCard.
        ShowBanner(live ? situation.Banner
            : situation.Card is null ? situation.Banner : BannerUnderCard(situation.Banner));

        // Any light other than Good or Warn shows as bad.
        _light.LightBrush = situation.Light switch
        {
            Light.Good => Look.Good, Light.Warn => Look.Warn, _ => Look.Bad,
        };
        _light.Tip = situation.LightTip;
        _panel.Update(situation);

        // Counted as connected only when the link is up and the pointer is ready.
        var connected = hid.Connected && hid.PointReady;
        if (connected != _wasConnected)
        {
            _wasConnected = connected;
            _connectedSince = now;
            p.Log.Write(connected ? "[view ] the phone listens over Bluetooth" : "[view ] the phone no longer listens over Bluetooth");
            // The watch starts over on every link change, either way.
            p.Watch.Reset();

            if (connected)
            {
                p.Settings.PhoneWasConnected = true;
                // Zero makes the keep-awake check below pulse on this same tick.
                _keepAwakeAt = 0;

                // A pairing or reconnect page has done its job once the phone is connected.
                if (_panel.Page is PanelPage.Pairing or PanelPage.PairingAgain) ShowPanel(PanelPage.None);
                if (live) _picture.Tip(Lang.T("Управление подключено"), 3000);
            }
        }

        // The telephone screen sleeps a minute after the last touch, losing the hands-to-telephone
        // link.
        if (p.Settings.KeepAwake && connected && now - _keepAwakeAt >= 10000)
        {
            // With 500 ms ticks the pulses fall at connection and then at the first tick at or
            // after each 10 s.
            _keepAwakeAt = now;
            _input.KeepAwake(true);
        }

        // Turned off on the first tick past the deadline, so it may stay lit up to half a second
        // longer.
        if (_language.Lit && now >= _languageLitUntil) _language.Lit = false;

        // Checked on every status tick, twice a second.
        FollowMacLanguage();
    }

    // Only a few fixes may show in the band while a card is up.
    private static Banner BannerUnderCard(Banner banner) =>
        banner?.Fix is Fix.OpenBluetoothPrivacy or Fix.OpenBluetoothSettings or Fix.ForgiveBluetooth or Fix.RetryBluetooth ? banner : null;

    // Keeps each source marked in the crash guard while it is in a step that may bring the program down.
    private void TendMarks(ScreenState screen, bool live, HidStatus hid, long now)
    {
        // The guard remembers what was entered and not left; StartParts skips a source whose mark
        // tripped.
        var guard = Parts.Guard;

        // Bluetooth has started once the radio answers, or says why it cannot.
        if (_bluetoothStarting && (hid.Radio != RadioState.Off || hid.Error is not null))
        {
            // Leaves the mark entered by StartBluetooth.
            _bluetoothStarting = false;
            guard.Leave(Parts.BluetoothPart);
        }

        // A fresh connection is marked until it has held five seconds.
        if (hid.Connected && !_bluetoothMark && !_bluetoothSettled)
        {
            // Entered once per connection; _bluetoothSettled keeps a connection that has held from
            // being marked again.
            _bluetoothMark = true;
            _connectedMarkAt = now;
            guard.Enter(Parts.BluetoothPart);
        }
        if (_bluetoothMark)
        {
            // Connected at t = 0, the 5000 ms tick leaves the mark and records the link as
            // settled; a drop at 2 s leaves it unsettled, so the next connection is marked again.
            if (!hid.Connected || now - _connectedMarkAt >= 5000)
            {
                _bluetoothMark = false;
                _bluetoothSettled = hid.Connected;
                guard.Leave(Parts.BluetoothPart);
            }
        }
        // Any drop clears settled, so the next connection is watched again.
        if (!hid.Connected) _bluetoothSettled = false;

        // The start is over once the source leaves the waiting and opening states; if it runs, it
        // stays marked until the picture has been steady a while.
        if (_pictureStarting && screen is not (ScreenState.Idle or ScreenState.Opening))
        {
            // The mark entered by StartPicture is kept when the source runs, now held as
            // _pictureMark until the picture is steady; any other state leaves it.
            _pictureStarting = false;
            if (screen != ScreenState.Live) guard.Leave(Parts.PicturePart);
            else _pictureMark = true;
        }

        // A later Opening, such as after a restart, is marked afresh.
        if (screen == ScreenState.Opening && !_pictureMark && !_pictureStarting)
        {
            _pictureMark = true;
            guard.Enter(Parts.PicturePart);
        }
        // Two cases joined by ||: the picture has been live for 3000 ms, or the source has reached
        // a failed state.
        if (_pictureMark && live && !(now - _liveSince < 3000)
            || _pictureMark && screen is ScreenState.NoDevice or ScreenState.NotAllowed or ScreenState.Failed)
        {
            _pictureMark = false;
            guard.Leave(Parts.PicturePart);
        }
    }

    /// <summary>Asked the phone and the Mac, in the order the prompts should arrive.</summary>
    public void StartParts()
    {
        // Bluetooth first, so its permission is asked before the recording one.
        if (!Parts.Guard.Tripped(Parts.BluetoothPart)) StartBluetooth();
        // Started only when its own mark did not trip.
        if (!Parts.Guard.Tripped(Parts.PicturePart)) StartPicture();
    }

    private void StartBluetooth()
    {
        // Entered before Start, so a crash inside Start leaves the mark for the next run to see.
        Parts.Guard.Enter(Parts.BluetoothPart);
        _bluetoothStarting = true;
        Parts.Log.Write("[view ] starting Bluetooth");
        Parts.Hid.Start();
    }

    private void StartPicture()
    {
        // Entered before Start for the same reason as Bluetooth; TendMarks leaves it once the
        // start is over.
        Parts.Guard.Enter(Parts.PicturePart);
        _pictureStarting = true;
        Parts.Log.Write("[view ] starting the picture source");
        try { Parts.Screen.Start(); }
        catch (Exception e)
        {
            // Left marked, so the failure shows on the card.
            Parts.Log.Write("[view ] the picture source did not start: " + e.GetType().Name + ": " + e.Message);
        }
    }

    // --- the card and the band -----------------------------------------

    private void ShowCard(Card card)
    {
        // A null card hides the card; the button text is set on the TextBlock that Widgets.Button
        // puts as content.
        _card.IsVisible = card is not null;
        if (card is null) return;
        _cardTitle.Text = card.Title;
        _cardText.Text = card.Text;
        _cardBusy.IsVisible = card.Busy;
        _cardButton.IsVisible = card.Button is not null;
        if (card.Button is not null) ((TextBlock)_cardButton.Content!).Text = card.Button;
        // Stored even when no button shows; it is read only when the button is clicked.
        _cardFix = card.Fix;
    }

    private void ShowBanner(Banner banner)
    {
        // Same pattern as the card, plus text colour by seriousness and a close button only when
        // dismissable.
        _banner.IsVisible = banner is not null;
        if (banner is null) return;
        _bannerText.Text = banner.Text;
        _bannerText.Foreground = banner.Serious ? Look.Text : Look.Muted;
        _bannerButton.IsVisible = banner.Button is not null;
        if (banner.Button is not null) ((TextBlock)_bannerButton.Content!).Text = banner.Button;
        _bannerClose.IsVisible = banner.CanDismiss;
        _bannerFix = banner.Fix;
    }

    // --- what the buttons call -----------------------------------------

    public void Apply(Fix fix)
    {
        // Every choice is logged and ends in an immediate refresh.
        Parts.Log.Write($"[view ] the owner chose: {fix}");
        switch (fix)
        {
            case Fix.OpenCameraSettings or Fix.OpenBluetoothPrivacy or Fix.OpenBluetoothSettings:
                // OpenSettings returns false when the page could not be opened; a tip then asks
                // the owner to open it by hand.
                if (!Parts.Platform.OpenSettings(fix))
                    _picture.Tip(Lang.T("Откройте Системные настройки вручную"), 3000);
                break;

            case Fix.RestartPicture:
                Parts.Screen.Restart();
                // The opening clock restarts, so the time given to Situations counts from this
                // restart.
                _openingSince = Environment.TickCount64;
                break;

            case Fix.ForgivePicture:
                // The trip is forgiven before the start enters the mark again.
                Parts.Guard.Forgive(Parts.PicturePart);
                StartPicture();
                break;
            case Fix.ForgiveBluetooth:
                Parts.Guard.Forgive(Parts.BluetoothPart);
                StartBluetooth();
                break;

            case Fix.RetryBluetooth:
                Parts.Hid.RetryStart();
                break;

            case Fix.ShowPairing:
                // A phone that was connected before gets the reconnect page, otherwise the pairing
                // page.
                ShowPanel(Parts.Settings.PhoneWasConnected ? PanelPage.PairingAgain : PanelPage.Pairing);
                Parts.Guard.Forgive(Parts.CallBackPart);
                Parts.Hid.CallBackAgain();
                break;

            case Fix.ShowAssistiveTouch:
                ShowPanel(PanelPage.AssistiveTouch);
                break;

            case Fix.ShowCable:
                ShowPanel(PanelPage.Cable);
                break;
        }
        UpdateSituation();
    }

    private void SwitchLanguage()
    {
        // Needs only the link up, not the pointer ready.
        if (!Parts.Hid.GetStatus().Connected)
        {
            _picture.Tip(Lang.T("iPhone не подключён по Bluetooth"), 3000);
            return;
        }
        // The step count picks the tip: 1 or less gets the longer first message.
        var step = _input.LanguageStep("the button of the column");

        // A switch still due from the Mac is dropped, as this one is the owner's.
        _languageDue = false;

        // Lit for 1600 ms; UpdateSituation turns it off.
        _language.Lit = true;
        _languageLitUntil = Environment.TickCount64 + 1600;
        _picture.Tip(step <= 1 ? Lang.T("Язык iPhone переключён. Нажмите ещё раз для следующего")
            : Lang.T("Следующий язык iPhone"), 3000);
    }

    private void TakeScreenshot()
    {
        // Refused when the picture is not live, even if a snapshot exists, so an old frame is not
        // saved.
        var shot = Parts.Frames.Snapshot();
        if (shot is null || !_picture.Live) { _picture.Tip(Lang.T("Нет картинки для снимка"), 3000); return; }
        try
        {
            var (pixels, w, h) = shot.Value;
            // Bgra8888 holds 4 bytes a pixel, with 96 dpi as the stated resolution.
            using var bitmap = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using (var locked = bitmap.Lock())
                for (int y = 0; y < h; y++)
                    Marshal.Copy(pixels, y * w * 4, locked.Address + y * locked.RowBytes, Math.Min(w * 4, locked.RowBytes));

            // Date and time use invariant culture, the time with dots, as colons are not allowed
            // in Windows file names.
            var name = Lang.F("iPhone {0} в {1}.png",
                DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime.Now.ToString("HH.mm.ss", CultureInfo.InvariantCulture));
            var path = Path.Combine(AppPaths.Pictures, name);
            bitmap.Save(path);
            Parts.Log.Write("[view ] a screenshot was saved");
            _picture.Tip(Lang.T("Снимок сохранён на рабочий стол"), 3000);
        }
        catch (Exception e)
        {
            // Any failure in building or saving is logged and shown as a tip.
            Parts.Log.Write("[view ] the screenshot failed: " + e.GetType().Name + ": " + e.Message);
            _picture.Tip(Lang.T("Не удалось сохранить снимок"), 3000);
        }
    }

    public void SetKeepAwake(bool on)
    {
        Parts.Settings.KeepAwake = on;
        // On sets zero so the next tick pulses; off sets now and sends the stop straight away.
        _keepAwakeAt = on ? 0 : Environment.TickCount64;
        if (!on) _input.KeepAwake(false);
    }

    public void SetLanguageFollows(bool on)
    {
        Parts.Settings.PhoneLanguageFollowsMac = on;
        // The pending switch is dropped and the current source read afresh, so a change made while
        // off is not sent.
        _languageDue = false;
        _macInputSource = Parts.Platform.CurrentInputSource();
        Parts.Log.Write("[lang ] following the Mac's language switched " + (on ? "on" : "off"));
    }

    public void SetScrollSpeed(double speed)
    {
        Parts.Settings.ScrollSpeed = speed;
        // Recomputed from the saved value, as in the constructor.
        _input.ScrollPointsPerUnit = PointsPerWheelUnit * Parts.Settings.ScrollSpeed;
    }

    public void HomeBySwipe()
    {
        _input.HomeBySwipe();
        _picture.Tip(Lang.T("«Домой» жестом"), 3000);
    }

    public void RevealLog() => Parts.Platform.Reveal(AppPaths.LogFile);

    /// <summary>Situation, facts, then the last of the day's log, ready to paste.</summary>
    public void CopyReport()
    {
        // Order: header, one line per link, picture and Bluetooth problems, system facts, a
        // separator, then at most the last 200 log lines.
        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"Galvinex iPhone {Program.Version}, {RuntimeInformation.OSDescription}, system version {Environment.OSVersion.Version}, {RuntimeInformation.ProcessArchitecture}");
        var s = Situation;
        if (s is not null)
            foreach (var link in s.Links)
                sb.AppendLine(CultureInfo.InvariantCulture, $"{link.State,-8} {link.Name}: {link.Text}");

        if (Parts.Screen.Problem is { } sp) sb.AppendLine("picture: " + sp);
        if (Parts.Hid.GetStatus().Error is { } he) sb.AppendLine("bluetooth: " + he);
        if (Parts.Platform.SystemFacts() is { } sf) sb.AppendLine(sf);

        sb.AppendLine("---");
        foreach (var line in Parts.Log.Recent().TakeLast(200)) sb.AppendLine(line);

        // With no clipboard nothing is copied and no tip shows; the copy is started without
        // waiting for it.
        if (Clipboard is { } clip)
        {
            _ = clip.SetTextAsync(sb.ToString());
            _picture.Tip(Lang.T("Отчёт скопирован"), 3000);
        }
    }

    // --- language ------------------------------------------------------

    /// <summary>
    /// Reads the Mac's input language; a change leaves a switch due, which is sent before the
    /// next key typed in the iPhone. Two changes in a row cancel out.
    /// </summary>
    private void FollowMacLanguage()
    {
        if (!Parts.Settings.PhoneLanguageFollowsMac || !Parts.Platform.CanTellInputSource) return;

        var current = Parts.Platform.CurrentInputSource();
        if (current is null) return;
        // The first reading only sets the baseline.
        if (_macInputSource is null) { _macInputSource = current; return; }
        if (current == _macInputSource) return;

        _macInputSource = current;
        // Three changes before a key leave a switch due; the flag is cleared by the key that sends
        // it.
        _languageDue = !_languageDue;
        Parts.Log.Write("[lang ] the Mac's input language changed");
    }

    // --- keyboard ------------------------------------------------------

    private void OnTypingChanged()
    {
        // Only the start of typing matters here; the tip shows once for the window's life.
        if (!_picture.Typing) return;

        if (!_typingTipShown)
        {
            _typingTipShown = true;
            _picture.Tip(Lang.T("Клавиатура печатает в iPhone. Esc: вернуть её Mac"), 4000);
        }
    }

    private void OnKeyDownFirst(object sender, KeyEventArgs e)
    {
        // When not typing, keys are left to the window's own controls.
        if (!_picture.Typing) return;

        var key = e.PhysicalKey;
        // Lookup gives the key's kind and its HID usage byte.
        var kind = KeyMap.Lookup(key, out var usage);
        // Add fails for a key already held, which marks an auto-repeat.
        var repeat = !_keysDown.Add(key);

        // With Command held the system sends no release for the other key, so its release is
        // sent a moment after the press.
        var commandHeld = _keysDown.Contains(PhysicalKey.MetaLeft) || _keysDown.Contains(PhysicalKey.MetaRight);

        if (kind == KeyKind.Key && key == PhysicalKey.CapsLock)
        {
            // Caps Lock comes as a press when it locks and a release when it unlocks, so each is a whole tap.
            _keysDown.Remove(key);
            // Handled here so the key does not also reach a control.
            Tap(usage);
            e.Handled = true;
            return;
        }

        // Marked handled only when the input took the key.
        if (_input.KeyDown(kind, usage, repeat)) e.Handled = true;

        // HID usages 224 to 231 are the keyboard modifiers, so only non-modifier keys get an early
        // release, and only on their first press.
        if (kind == KeyKind.Key && commandHeld && usage is < 224 or > 231 && !repeat)
        {
            _keysDown.Remove(key);   // so the keyup does not send it a second time
            // Removing the key also keeps its next press from being taken as a repeat, as no keyup
            // arrives while Command is held.
            DispatcherTimer.RunOnce(() => _input.KeyUp(KeyKind.Key, usage), TimeSpan.FromMilliseconds(60));
        }
    }

    private void OnKeyUpFirst(object sender, KeyEventArgs e)
    {
        var key = e.PhysicalKey;
        // Removed even when not typing, so a key released after typing stopped does not stay
        // counted.
        _keysDown.Remove(key);

        var kind = KeyMap.Lookup(key, out var usage);

        if (kind == KeyKind.Key && key == PhysicalKey.CapsLock)
        {
            if (_picture.Typing) { Tap(usage); e.Handled = true; }
            return;
        }
        // Forwarded whether or not typing, so PhoneInput can release a key it was sent while
        // typing.
        if (_input.KeyUp(kind, usage)) e.Handled = true;
    }

    private void Tap(byte usage)
    {
        // When the press was not taken, no release is scheduled.
        if (!_input.KeyDown(KeyKind.Key, usage, false)) return;
        // A touch of the screen takes something longer than the briefest pacing.
        DispatcherTimer.RunOnce(() => _input.KeyUp(KeyKind.Key, usage), TimeSpan.FromMilliseconds(60));
    }

    // --- closing -------------------------------------------------------

    private void OnClosingWindow()
    {
        // Closing can be raised more than once; the flag lets this run only once.
        if (_closing) return;
        _closing = true;

        _frameTimer.Stop();
        _statusTimer.Stop();

        // The place is kept only for a normal window, not a maximised or minimised one, so the
        // place it was left is what opens again.
        try
        {
            // The width saved leaves out the panel, matching how PlaceWindow reads it back.
            if (WindowState == WindowState.Normal)
                Parts.Settings.SetWindow(Position.X, Position.Y,
                    (int)Math.Round(ClientSize.Width - (_panel.IsVisible ? Look.PanelWidth : 0)),
                    (int)Math.Round(ClientSize.Height));

            _input.WindowDeactivated();   // a key left held is let go
            _input.KeepAwake(false);      // the input path stops with this window
            _input.Dispose();
        }
        catch (Exception e)
        {
            // Errors are logged so closing goes on.
            Parts.Log.Write("[view ] while closing: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>A one-shot timer on Avalonia's dispatcher, for the input library.</summary>
    private sealed class UiOneShot : IOneShot
    {
        private readonly DispatcherTimer _timer;
        public UiOneShot(int milliseconds, Action elapsed)
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            // Stopped before elapsed runs, so elapsed may Start the timer again for a new run.
            _timer.Tick += (_, _) => { _timer.Stop(); elapsed(); };
        }
        public void Start()
        {
            // A Start while running is ignored, so the delay counts from the first Start, not the
            // latest.
            if (!_timer.IsEnabled) _timer.Start();
        }
        public void Dispose() => _timer.Stop();
    }
}
