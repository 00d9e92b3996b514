/*
 * Declares the panel pages and the icon signs that the main window's code picks from.
 */
namespace Galvinex.App.Ui;

internal enum PanelPage
{
    None,
    More,
    Diagnostics,
    Pairing,
    PairingAgain,
    AssistiveTouch,
    Cable,
}

internal enum Sign
{
    Home,
    Globe,
    Keyboard,
    Camera,
    Light,
    Gear,
    Close,
}
