/*
 * Builds a side panel entirely in code: a header row with a title and a close button sits above a
 * scrolling stack that is cleared and refilled for whichever PanelPage is current. Show sets the
 * page and rebuilds. Update, fed a Situation, rebuilds only the diagnostics page, and only when
 * its link key has changed. Every action the panel offers goes back through the owning MainWindow,
 * which also supplies the settings, platform abilities, log and current Situation. Rebuild is the
 * one place that refills _body, so page switches and language clicks both reach the screen through
 * it.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Galvinex.Core;
using Galvinex.Core.App;

namespace Galvinex.App.Ui;

/// <summary>
/// The panel that opens from the right. Built in code and rebuilt on demand so the text
/// always follows the chosen page and the current state.
/// </summary>
internal sealed class SidePanel : Border
{
    private readonly MainWindow _owner;
    private readonly TextBlock _title;
    private readonly StackPanel _body;
    /// <summary>
    /// The key Update last rebuilt from. It starts empty, and Show empties it when it rebuilds on
    /// its own, so the next Update rebuilds from the page Show made.
    /// </summary>
    private string _linksKey = string.Empty;

    public SidePanel(MainWindow owner)
    {
        _owner = owner;
        Width = Look.PanelWidth;
        Background = Look.Panel;
        BorderBrush = Look.Line;
        // Only the left edge gets a 1-pixel line.
        BorderThickness = new Thickness(1, 0, 0, 0);
        IsVisible = false;

        _title = Widgets.Text(string.Empty, 15, weight: FontWeight.SemiBold);
        _title.VerticalAlignment = VerticalAlignment.Center;

        // Closing asks the owner for PanelPage.None instead of hiding the panel directly.
        var close = new IconButton(Sign.Close, Lang.T("Закрыть"), () => _owner.ShowPanel(PanelPage.None)) { Width = 30, Height = 30 };
        var dock = new DockPanel { Margin = new Thickness(16, 12, 10, 8) };
        // The close button is docked right and added before the title, so the title, as the last
        // child, fills the remaining width.
        DockPanel.SetDock(close, Dock.Right);
        dock.Children.Add(close);
        dock.Children.Add(_title);

        _body = new StackPanel { Spacing = 10, Margin = new Thickness(16, 4, 16, 16) };
        // With horizontal scrolling disabled, the stack is measured at the viewer's width, so
        // wrapped text stays inside the panel instead of growing sideways.
        var scroll = new ScrollViewer { Content = _body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        var column = new DockPanel();
        // The header is docked to the top and the scroll viewer, added last, fills the rest of the
        // column.
        DockPanel.SetDock(dock, Dock.Top);
        column.Children.Add(dock);
        column.Children.Add(scroll);
        Child = column;
    }

    public PanelPage Page { get; private set; }

    public void Show(PanelPage page)
    {
        Page = page;
        // For None the panel is only hidden. The body keeps its old children until the next Show
        // rebuilds it.
        IsVisible = page != PanelPage.None;
        if (page != PanelPage.None)
        {
            _linksKey = string.Empty;
            Rebuild();
        }
    }

    /// <summary>Refresh the diagnostics only when they have actually changed.</summary>
    public void Update(Situation situation)
    {
        if (Page != PanelPage.Diagnostics)
        {
            return;
        }
        // Name and Fix are not part of the key, only State, Text and Button. For example, links
        // (Good, "ok", null) and (Bad, "off", "Open") give "Goodok|BadoffOpen", and a null Button
        // adds nothing.
        var key = string.Join('|', situation.Links.Select(link => $"{link.State}{link.Text}{link.Button}"));
        if (key == _linksKey)
        {
            return;
        }
        _linksKey = key;
        Rebuild();
    }

    private void Rebuild()
    {
        // The body is cleared first. A page with no case, such as None, is left empty with its
        // previous title.
        _body.Children.Clear();
        switch (Page)
        {
            case PanelPage.More:
                _title.Text = Lang.T("Ещё");
                BuildMore();
                break;
            case PanelPage.Diagnostics:
                _title.Text = Lang.T("Диагностика");
                BuildDiagnostics();
                break;
            case PanelPage.Pairing:
                _title.Text = Lang.T("Подключить управление");
                BuildSteps(Situations.PairingSteps, Situations.PairingNote);
                // This button lands below the Done button that BuildSteps has already added.
                _body.Children.Add(Widgets.Button(Lang.T("Не получается?"), () => _owner.ShowPanel(PanelPage.PairingAgain), filled: false));
                break;
            case PanelPage.PairingAgain:
                _title.Text = Lang.T("iPhone не подключён");
                BuildSteps(Situations.PairingAgainSteps, null);
                _body.Children.Add(Widgets.Button(Lang.T("Bluetooth на Mac"), () => _owner.Apply(Fix.OpenBluetoothSettings), filled: false));
                _body.Children.Add(Widgets.Button(Lang.T("Как в первый раз"), () => _owner.ShowPanel(PanelPage.Pairing), filled: false));
                break;
            case PanelPage.AssistiveTouch:
                _title.Text = Lang.T("Включить AssistiveTouch");
                BuildSteps(Situations.AssistiveTouchSteps, Lang.T("Без него iPhone не слушается мыши."));
                break;
            case PanelPage.Cable:
                _title.Text = Lang.T("iPhone не виден");
                BuildSteps(Situations.CableSteps, null);
                break;
        }
    }

    private void BuildSteps(string[] steps, string? note)
    {
        for (var i = 0; i < steps.Length; i++)
        {
            var dock = new DockPanel();
            // A 22×22 border with radius 11 draws a circle. Its number is i + 1, so steps count
            // from 1.
            var number = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = Look.Button,
                Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 12, Foreground = Look.Text, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                VerticalAlignment = VerticalAlignment.Top,
            };
            DockPanel.SetDock(number, Dock.Left);
            dock.Children.Add(number);
            // The step text is the last child, so it fills the width to the right of the badge.
            // The top margin of 2 moves it down a little.
            var text = Widgets.Text(steps[i], 13);
            text.Margin = new Thickness(10, 2, 0, 0);
            dock.Children.Add(text);
            _body.Children.Add(dock);
        }
        if (note != null)
        {
            _body.Children.Add(Widgets.Text(note, 12, Look.Muted));
        }
        // Done is always the last element of a steps page and closes the panel.
        _body.Children.Add(Widgets.Button(Lang.T("Готово"), () => _owner.ShowPanel(PanelPage.None), true));
    }

    private void BuildMore()
    {
        var settings = _owner.Parts.Settings;
        var awake = Check(Lang.T("Не давать экрану iPhone гаснуть"), settings.KeepAwake, on => _owner.SetKeepAwake(on));
        _body.Children.Add(awake);

        // The follow-the-keyboard option and its hint appear only when the platform reports that
        // it can tell the input source.
        if (_owner.Parts.Platform.CanTellInputSource)
        {
            var followsKeyboard = Check(Lang.T("Менять язык iPhone вместе с языком Mac"), settings.PhoneLanguageFollowsMac, on => _owner.SetLanguageFollows(on));
            _body.Children.Add(followsKeyboard);
            _body.Children.Add(Widgets.Text(Lang.T("Подходит, если на iPhone два языка."), 12, Look.Muted));
        }

        _body.Children.Add(Widgets.Separator());
        _body.Children.Add(Widgets.Text(Lang.T("Скорость прокрутки"), 13));
        // Value is set in the initializer before the handler is attached, so building the page
        // doesn't call SetScrollSpeed. Every later change, including each step of a drag, does.
        var slider = new Slider { Minimum = 0.3, Maximum = 3, Value = settings.ScrollSpeed, Focusable = false };
        slider.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property of the slider, so only Value changes are
            // passed on.
            if (e.Property == RangeBase.ValueProperty)
            {
                _owner.SetScrollSpeed(slider.Value);
            }
        };
        _body.Children.Add(slider);

        _body.Children.Add(Widgets.Separator());
        _body.Children.Add(Widgets.Button(Lang.T("Диагностика"), () => _owner.ShowPanel(PanelPage.Diagnostics), filled: false));
        _body.Children.Add(Widgets.Button(Lang.T("Как подключить управление"), () => _owner.ShowPanel(PanelPage.Pairing), filled: false));
        _body.Children.Add(Widgets.Button(Lang.T("«Домой» жестом"), () => _owner.HomeBySwipe(), filled: false));
        _body.Children.Add(Widgets.Button(Lang.T("Показать журнал"), () => _owner.RevealLog(), filled: false));

        _body.Children.Add(Widgets.Separator());
        _body.Children.Add(Widgets.Text(Lang.T("Язык программы · Language"), 13));
        var choice = settings.ProgramLanguage;
        // "*,6,*,6,*" gives three equal columns with 6-pixel gaps. The buttons go in columns 0, 2
        // and 4.
        var languages = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*") };
        var auto = LanguageButton(Lang.T("Авто"), "auto", choice);
        ToolTip.SetTip(auto, Lang.T("Как на Mac: русский, румынский или украинский, если macOS на одном из них, иначе английский."));
        Grid.SetColumn(auto, 0);
        var russian = LanguageButton("Русский", "ru", choice);
        Grid.SetColumn(russian, 2);
        var english = LanguageButton("English", "en", choice);
        Grid.SetColumn(english, 4);
        languages.Children.Add(auto);
        languages.Children.Add(russian);
        languages.Children.Add(english);
        _body.Children.Add(languages);
        // The second row reuses the same columns, so its two buttons line up under the first two
        // and column 4 stays empty.
        var more = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*"), Margin = new Thickness(0, 6, 0, 0) };
        var romanian = LanguageButton("Română", "ro", choice);
        Grid.SetColumn(romanian, 0);
        var ukrainian = LanguageButton("Українська", "uk", choice);
        Grid.SetColumn(ukrainian, 2);
        more.Children.Add(romanian);
        more.Children.Add(ukrainian);
        _body.Children.Add(more);
        // When the language resolved from the saved choice differs from the one this run uses, a
        // note in the newly chosen language is shown. For example, choice "en" while Lang.Code is
        // "ru" shows the English sentence.
        var chosen = Lang.Pick(choice, Lang.SystemLanguage);
        if (chosen != Lang.Code)
        {
            _body.Children.Add(Widgets.Text(NextStartNote(chosen), 12, Look.Warn));
        }

        _body.Children.Add(Widgets.Separator());
        _body.Children.Add(Widgets.Text(Lang.T("Щелчок: нажатие. Удержание: долгое нажатие. Два пальца: прокрутка. Правая кнопка: «Домой». Esc: клавиатура снова у Mac."), 12, Look.Muted));
        _body.Children.Add(Widgets.Text(Lang.F("Galvinex iPhone {0}. Картинка по кабелю, управление по Bluetooth.", Program.Version), 12, Look.Muted));
    }

    /// <summary>
    /// The default arm covers "ru" and any code not listed.
    /// </summary>
    private static string NextStartNote(string language) => language switch
    {
        "en" => "The program will speak English the next time it starts.",
        "ro" => "Programul va vorbi românește de la următoarea pornire.",
        "uk" => "Програма заговорить українською після наступного запуску.",
        _ => "Программа заговорит по-русски при следующем запуске.",
    };

    private Button LanguageButton(string text, string value, string choice)
    {
        var button = Widgets.Button(text, () =>
        {
            _owner.Parts.Settings.ProgramLanguage = value;
            _owner.Parts.Log.Write($"[ui   ] the owner chose the program's language: {value} (this run speaks {Lang.Code})");
            // This rebuild moves the filled style to the pressed button and shows or removes the
            // next-start note. Lang.Code itself is not changed here.
            Rebuild();
        }, filled: value == choice);
        button.Padding = new Thickness(6, 7);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    private static CheckBox Check(string text, bool on, Action<bool> changed)
    {
        var box = new CheckBox
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Look.Text },
            IsChecked = on,
            Focusable = false,
        };
        // A null IsChecked is read as false. The handler is attached after IsChecked is set, so
        // building the box doesn't fire it.
        box.IsCheckedChanged += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    private void BuildDiagnostics()
    {
        var situation = _owner.Situation;
        // Without a Situation it returns early, before the separator and the report button, so the
        // page stays blank.
        if (situation == null)
        {
            return;
        }
        foreach (var link in situation.Links)
        {
            // Any state outside the three listed gets the button border colour.
            var dot = Widgets.Dot(link.State switch
            {
                LinkState.Good => Look.Good,
                LinkState.Bad => Look.Bad,
                LinkState.Waiting => Look.Warn,
                _ => Look.ButtonBorder,
            }, 10);
            var text = new StackPanel { Spacing = 2, Margin = new Thickness(10, 0, 0, 0) };
            text.Children.Add(Widgets.Text(link.Name, 13, weight: FontWeight.SemiBold));
            text.Children.Add(Widgets.Text(link.Text, 12, Look.Muted));
            // A fix button is added only when the link carries button text.
            if (link.Button != null)
            {
                // Fix is read into a local while the page is built, so the click applies that
                // value.
                var fix = link.Fix;
                var button = Widgets.Button(link.Button, () => _owner.Apply(fix), filled: false);
                button.HorizontalAlignment = HorizontalAlignment.Left;
                button.Padding = new Thickness(10, 4);
                button.Margin = new Thickness(0, 4, 0, 0);
                text.Children.Add(button);
            }

            var row = new DockPanel();
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(text);
            _body.Children.Add(row);
        }
        _body.Children.Add(Widgets.Separator());
        _body.Children.Add(Widgets.Button(Lang.T("Скопировать отчёт"), () => _owner.CopyReport(), filled: false));
        _body.Children.Add(Widgets.Text(Lang.T("Отчёт можно вставить в сообщение. В нём нет того, что вы печатали."), 12, Look.Muted));
    }
}
