/*
 * Reduces one snapshot of connection facts to a Situation. Tell first decides whether a fresh
 * picture is flowing and passes that flag down, so the card, banner, light and checklist all agree
 * on it. It then builds at most one picture card (only when there is no picture), at most one
 * control banner, a status light with a matching headline, and a six-row checklist. In each helper
 * the first matching check wins. The class keeps no state between calls, and each step list at the
 * end is rebuilt on every read.
 */
using System.Collections.Generic;
using Galvinex.Core.Hid;
using Galvinex.Core.Input;
using Galvinex.Core.Screen;

namespace Galvinex.Core.App
{
    /// <summary>
    /// The single action offered beside a card, banner or link; in this file Fix.None always comes
    /// with a null button label.
    /// </summary>
    public enum Fix
    {
        None,
        OpenCameraSettings,
        OpenBluetoothSettings,
        OpenBluetoothPrivacy,
        RestartPicture,
        ForgivePicture,
        ForgiveBluetooth,
        RetryBluetooth,
        ShowPairing,
        ShowAssistiveTouch,
        ShowCable
    }

    /// <summary>
    /// Ordered from best to worst; Tell picks it from the picture and control flags.
    /// </summary>
    public enum Light
    {
        Good,
        Warn,
        Bad
    }

    /// <summary>
    /// State of one checklist row; Unknown marks a row that cannot be judged yet, because its
    /// prerequisite is missing, its part is not started, or no press was tried.
    /// </summary>
    public enum LinkState
    {
        Unknown,
        Good,
        Waiting,
        Bad
    }

    /// <summary>
    /// Say what is wrong and how to fix it in one choice, not a menu.
    /// </summary>
    public static class Situations
    {
        /// <summary>
        /// A Live screen counts as a picture only while the newest frame is younger than this; at
        /// 4000 ms it is already stale.
        /// </summary>
        public const int StaleMs = 4000;
        /// <summary>
        /// An Opening this long turns the progress card into a retry card and the Picture row from
        /// Waiting into Bad.
        /// </summary>
        public const int SlowOpeningMs = 8000;
        public const string BluetoothName = "Galvinex iPhone";

        /// <summary>
        /// Card and banner can both be present, for example no picture and Bluetooth off.
        /// </summary>
        public static Situation Tell(Facts f)
        {
            // A negative frame age counts as no picture, as does any age at or above StaleMs; Live
            // at 3999 ms is a picture, while at 4000 ms it falls to the Live case of PictureCard.
            bool picture = f.Screen == ScreenState.Live &&
                           f.FrameAgeMs >= 0 && f.FrameAgeMs < StaleMs;
            Card card = picture ? null : PictureCard(f);
            Banner banner = ControlBanner(f, picture);
            // Control needs a connected link that is ready to point and a verdict other than the
            // two not-answered values; an Unknown verdict still counts, so with a picture the
            // light can be Good before any press.
            bool control = f.Hid.Connected && f.Hid.PointReady &&
                           f.Presses.Verdict != PointerVerdict.NotAnswered &&
                           f.Presses.Verdict != PointerVerdict.NotAnsweredAlive;
            // Example: picture true and Bluetooth not connected gives Warn and the headline for
            // picture without control.
            var light = picture && control ? Light.Good : (picture || control ? Light.Warn : Light.Bad);
            string headline = Lang.T(light == Light.Good ? "Всё работает"
                : (light == Light.Warn ? (picture ? "Картинка есть, управление не подключено" : "Управление есть, картинки нет")
                   : "Не подключено"));
            return new Situation(card, banner, light, headline, Links(f, picture));
        }

        /// <summary>
        /// Called only when there is no fresh picture; the crash guard from the previous run
        /// outranks every screen state.
        /// </summary>
        static Card PictureCard(Facts f)
        {
            if (f.PictureGuardTripped)
                return new Card(Lang.T("Картинка не запущена"), Lang.T("В прошлый раз программа закрылась, когда включала картинку."),
                    Lang.T("Попробовать снова"), Fix.ForgivePicture, false);
            switch (f.Screen)
            {
                case ScreenState.NotAllowed:
                    return new Card(Lang.T("Нужен доступ к «Камере»"),
                        Lang.T("Так Mac называет показ экрана iPhone по кабелю. Разрешите его для «" + BluetoothName + "»."),
                        Lang.T("Открыть настройки"), Fix.OpenCameraSettings, false);
                case ScreenState.NoDevice:
                    return new Card(Lang.T("Подключите iPhone кабелем"),
                        Lang.T("Разблокируйте iPhone. Если он спросит, нажмите «Доверять»."),
                        Lang.T("Не находит?"), Fix.ShowCable, false);
                case ScreenState.Opening:
                    // Before 8000 ms the card shows progress with no button; from then on it
                    // offers RestartPicture.
                    if (f.OpeningForMs >= SlowOpeningMs)
                        return new Card(Lang.T("Картинка не идёт"),
                            Lang.T("Разблокируйте iPhone. Не помогло: отключите кабель и подключите снова."),
                            Lang.T("Попробовать снова"), Fix.RestartPicture, false);
                    // The title is the phone name when it is known; this card and the fallback
                    // below are the only ones whose last argument is true.
                    return new Card(!string.IsNullOrEmpty(f.PhoneName) ? f.PhoneName : Lang.T("iPhone найден"),
                        Lang.T("Включаю картинку…"), null, Fix.None, true);
                // Live reaches here only with a stale or negative frame age.
                case ScreenState.Live:
                    return new Card(Lang.T("Картинка остановилась"), Lang.T("Проверьте кабель и разблокируйте iPhone."),
                        Lang.T("Попробовать снова"), Fix.RestartPicture, false);
                case ScreenState.Failed:
                    return new Card(Lang.T("Не удалось показать экран iPhone"),
                        Lang.T("Отключите кабель, подключите снова и разблокируйте iPhone."),
                        Lang.T("Попробовать снова"), Fix.RestartPicture, false);
            }
            // Idle, and any state without a case above, gets the starting card.
            return new Card(BluetoothName, Lang.T("Запускаюсь…"), null, Fix.None, true);
        }

        /// <summary>
        /// Picks at most one banner about control: first the crash guard, then radio and connection
        /// problems, then the AssistiveTouch hint; null means there is nothing to say.
        /// </summary>
        static Banner ControlBanner(Facts f, bool picture)
        {
            var h = f.Hid;
            if (f.BluetoothGuardTripped)
                return new Banner(Lang.T("Управление не запущено: в прошлый раз программа на нём закрылась."),
                    Lang.T("Запустить"), Fix.ForgiveBluetooth, Serious: true, CanDismiss: false);
            if (!h.Connected)
            {
                // Ready has no case, so a ready but unconnected radio falls through to the pairing
                // banners below.
                switch (h.Radio)
                {
                    case RadioState.Off:
                        return new Banner(Lang.T("Bluetooth на Mac выключен: нажатия не дойдут."),
                            Lang.T("Включить"), Fix.OpenBluetoothSettings, Serious: true, CanDismiss: false);
                    case RadioState.NotAllowed:
                        return new Banner(Lang.T("Mac не разрешил программе Bluetooth: нажатия не дойдут."),
                            Lang.T("Разрешить"), Fix.OpenBluetoothPrivacy, Serious: true, CanDismiss: false);
                    case RadioState.Unsupported:
                        return new Banner(Lang.T("На этом Mac нет подходящего Bluetooth: управлять не получится."),
                            null, Fix.None, Serious: true, CanDismiss: false);
                    case RadioState.Failed:
                        return new Banner(Lang.T("Управление по Bluetooth не включилось."),
                            Lang.T("Повторить"), Fix.RetryBluetooth, Serious: true, CanDismiss: false);
                    case RadioState.Resetting:
                        return new Banner(Lang.T("Bluetooth на Mac перезапускается…"),
                            null, Fix.None, Serious: false, CanDismiss: false);
                    // An Unknown radio with no error gets no banner, and the checklist shows it as
                    // starting; with an error it reads as a failed start.
                    case RadioState.Unknown:
                        return h.Error == null ? null
                            : new Banner(Lang.T("Управление по Bluetooth не включилось."),
                                Lang.T("Повторить"), Fix.RetryBluetooth, Serious: true, CanDismiss: false);
                }
                // PhoneWasConnected separates first-time pairing from a lost link; both offer
                // ShowPairing, and only the wording differs.
                if (!f.PhoneWasConnected)
                    return new Banner(Lang.T("Осталось подключить управление (один раз)."),
                        Lang.T("Как подключить"), Fix.ShowPairing, Serious: true, CanDismiss: false);
                return new Banner(Lang.T("iPhone не подключён по Bluetooth: нажатия не дойдут."),
                    Lang.T("Что делать"), Fix.ShowPairing, Serious: true, CanDismiss: false);
            }
            // Connected but not yet ready to point gives a progress banner with Serious false, like
            // the Resetting one.
            if (!h.PointReady)
                return new Banner(Lang.T("iPhone подключается по Bluetooth…"), null, Fix.None, Serious: false, CanDismiss: false);
            // This hint needs both a picture and CardDue, and it is the only banner with CanDismiss
            // set; the Presses row can turn Bad earlier because it reads the verdict alone.
            if (picture && f.Presses.CardDue)
                return new Banner(Lang.T("iPhone не отвечает на нажатия. Включите на нём AssistiveTouch."),
                    Lang.T("Как включить"), Fix.ShowAssistiveTouch, Serious: true, CanDismiss: true);
            return null;
        }

        /// <summary>
        /// Returns six rows in fixed order: cable, camera access, picture, Bluetooth on Mac, iPhone
        /// over Bluetooth, presses.
        /// </summary>
        static List<Link> Links(Facts f, bool picture)
        {
            // Opening and Live both show that the phone is seen over the cable and that access was
            // granted, even when frames have gone stale.
            var cable = f.Screen == ScreenState.Live || f.Screen == ScreenState.Opening;
            var links = new List<Link>(6);
            // NotAllowed gives Unknown because the phone cannot be seen before access; Idle,
            // NoDevice and Failed give Bad.
            links.Add(f.PictureGuardTripped ? new Link(Lang.T("Кабель"), LinkState.Unknown,
                              Lang.T("Не проверяю: картинка не запущена."), Lang.T("Запустить"), Fix.ForgivePicture)
                : (!cable
                ? (f.Screen == ScreenState.NotAllowed
                    ? new Link(Lang.T("Кабель"), LinkState.Unknown, Lang.T("Узнаю после доступа к «Камере»."), null, Fix.None)
                    : new Link(Lang.T("Кабель"), LinkState.Bad, Lang.T("iPhone по кабелю не виден."),
                        Lang.T("Что делать"), Fix.ShowCable))
                : new Link(Lang.T("Кабель"), LinkState.Good,
                    !string.IsNullOrEmpty(f.PhoneName) ? Lang.F("Вижу «{0}».", f.PhoneName) : Lang.T("iPhone виден."), null, Fix.None)));
            // Only NotAllowed is Bad here; without a cable state the row stays Unknown.
            links.Add(f.Screen == ScreenState.NotAllowed
                ? new Link(Lang.T("Доступ к «Камере»"), LinkState.Bad, Lang.T("Mac не разрешил показывать экран iPhone."),
                    Lang.T("Открыть настройки"), Fix.OpenCameraSettings)
                : (cable
                    ? new Link(Lang.T("Доступ к «Камере»"), LinkState.Good, Lang.T("Разрешён."), null, Fix.None)
                    : new Link(Lang.T("Доступ к «Камере»"), LinkState.Unknown, Lang.T("Mac спросит при первом подключении."), null, Fix.None)));
            // Opening under 8000 ms is Waiting; Idle, NoDevice and NotAllowed wait on the cable;
            // Failed, slow Opening and stale Live are Bad, worded by whether ScreenProblem is set.
            links.Add(picture
                ? new Link(Lang.T("Картинка"), LinkState.Good, Lang.T("Идёт."), null, Fix.None)
                : (f.Screen == ScreenState.Opening && f.OpeningForMs < SlowOpeningMs
                    ? new Link(Lang.T("Картинка"), LinkState.Waiting, Lang.T("Включаю…"), null, Fix.None)
                    : (!cable && f.Screen != ScreenState.Failed
                        ? new Link(Lang.T("Картинка"), LinkState.Unknown, Lang.T("Появится после кабеля."), null, Fix.None)
                        : new Link(Lang.T("Картинка"), LinkState.Bad,
                            !string.IsNullOrEmpty(f.ScreenProblem) ? Lang.T("Не идёт. Причина записана в отчёт.") : Lang.T("Не идёт. Разблокируйте iPhone."),
                            Lang.T("Попробовать снова"), Fix.RestartPicture))));
            var h = f.Hid;
            // Mirrors the banner: the guard comes first, Ready is Good once the Mac advertises or
            // is connected, and Unknown is Bad only when an error is set, otherwise Waiting.
            links.Add(f.BluetoothGuardTripped
                ? new Link(Lang.T("Bluetooth на Mac"), LinkState.Unknown, Lang.T("Не запущен."), Lang.T("Запустить"), Fix.ForgiveBluetooth)
                : (h.Radio == RadioState.Ready
                    ? (h.Advertising || h.Connected
                        ? new Link(Lang.T("Bluetooth на Mac"), LinkState.Good, Lang.T("Включён, Mac виден телефону."), null, Fix.None)
                        : new Link(Lang.T("Bluetooth на Mac"), LinkState.Waiting, Lang.T("Включён, готовлю управление…"), null, Fix.None))
                    : h.Radio == RadioState.Off
                        ? new Link(Lang.T("Bluetooth на Mac"), LinkState.Bad, Lang.T("Выключен."),
                            Lang.T("Включить"), Fix.OpenBluetoothSettings)
                        : h.Radio == RadioState.NotAllowed
                            ? new Link(Lang.T("Bluetooth на Mac"), LinkState.Bad, Lang.T("Mac не разрешил его программе."),
                                Lang.T("Разрешить"), Fix.OpenBluetoothPrivacy)
                            : h.Radio == RadioState.Unsupported
                                ? new Link(Lang.T("Bluetooth на Mac"), LinkState.Bad, Lang.T("Не подходит для управления."), null, Fix.None)
                                : h.Radio == RadioState.Resetting
                                    ? new Link(Lang.T("Bluetooth на Mac"), LinkState.Waiting, Lang.T("Перезапускается…"), null, Fix.None)
                                    : h.Radio == RadioState.Failed
                                        ? new Link(Lang.T("Bluetooth на Mac"), LinkState.Bad, Lang.T("Управление не включилось."),
                                            Lang.T("Повторить"), Fix.RetryBluetooth)
                                        : h.Error != null
                                            ? new Link(Lang.T("Bluetooth на Mac"), LinkState.Bad, Lang.T("Управление не включилось."),
                                                Lang.T("Повторить"), Fix.RetryBluetooth)
                                            : new Link(Lang.T("Bluetooth на Mac"), LinkState.Waiting, Lang.T("Запускаю…"), null, Fix.None)));
            // Pairing help is offered only while the radio is Ready; otherwise the row defers to
            // the Mac row.
            links.Add(h.Connected && h.PointReady
                ? new Link(Lang.T("iPhone по Bluetooth"), LinkState.Good,
                    h.PhoneAsleep ? Lang.T("Подключён. Экран iPhone спит.") : Lang.T("Подключён."), null, Fix.None)
                : (h.Connected
                    ? new Link(Lang.T("iPhone по Bluetooth"), LinkState.Waiting, Lang.T("Подключается…"), null, Fix.None)
                    : (h.Radio == RadioState.Ready
                        ? new Link(Lang.T("iPhone по Bluetooth"), LinkState.Bad, Lang.T("Не подключён."),
                            Lang.T("Как подключить"), Fix.ShowPairing)
                        : new Link(Lang.T("iPhone по Bluetooth"), LinkState.Unknown, Lang.T("Сначала Bluetooth на Mac."), null, Fix.None))));
            // Presses are judged only with a connection and a fresh picture; PointReady is not
            // checked here, and an Unknown verdict asks for a tap.
            links.Add(!h.Connected || !picture
                ? new Link(Lang.T("Нажатия"), LinkState.Unknown, Lang.T("Проверю, когда будут картинка и Bluetooth."), null, Fix.None)
                : (f.Presses.Verdict == PointerVerdict.Answered
                    ? new Link(Lang.T("Нажатия"), LinkState.Good, Lang.T("iPhone отвечает."), null, Fix.None)
                    : (f.Presses.Verdict == PointerVerdict.NotAnswered
                            || f.Presses.Verdict == PointerVerdict.NotAnsweredAlive
                        ? new Link(Lang.T("Нажатия"), LinkState.Bad,
                            Lang.T("iPhone не отвечает. Обычно выключен AssistiveTouch."),
                            Lang.T("Как включить"), Fix.ShowAssistiveTouch)
                        : new Link(Lang.T("Нажатия"), LinkState.Unknown, Lang.T("Нажмите на картинку, и я проверю."), null, Fix.None))));
            return links;
        }

        /// <summary>
        /// Each read builds a new array and looks up the texts again; the third step fills in
        /// BluetoothName.
        /// </summary>
        public static string[] PairingSteps => new[]
        {
            Lang.T("На iPhone: Настройки, Универсальный доступ, Касание, AssistiveTouch. Включите."),
            Lang.T("Там же ниже: Устройства, затем Устройства Bluetooth. Не в обычных настройках Bluetooth."),
            Lang.F("Выберите «{0}» или имя этого Mac.", BluetoothName),
            Lang.T("Согласитесь создать пару: на iPhone и, если спросит, на Mac.")
        };
        public static string PairingNote =>
            Lang.T("Делается один раз. Потом iPhone подключается сам.");
        /// <summary>
        /// Steps for a pairing that does not take, ending with forgetting this Mac on the iPhone
        /// and pairing again.
        /// </summary>
        public static string[] PairingAgainSteps => new[]
        {
            Lang.T("Проверьте, что на iPhone включены Bluetooth и AssistiveTouch."),
            Lang.T("Пара не создаётся: откройте на Mac настройки Bluetooth, оставьте их открытыми и повторите."),
            Lang.T("Не помогло: на iPhone в Настройки, Bluetooth нажмите (i) у этого Mac и «Забыть»."),
            Lang.T("Затем подключите заново, как в первый раз.")
        };
        public static string[] AssistiveTouchSteps => new[]
        {
            Lang.T("На iPhone: Настройки, Универсальный доступ, Касание."),
            Lang.T("AssistiveTouch: включите."),
            Lang.T("На экране iPhone появится кружок-указатель.")
        };
        public static string[] CableSteps => new[]
        {
            Lang.T("Разблокируйте iPhone."),
            Lang.T("На вопрос «Доверять этому компьютеру?» ответьте «Доверять»."),
            Lang.T("Если Mac спросит про аксессуар, нажмите «Разрешить»."),
            Lang.T("Не появился: другой кабель или другой разъём. Кабель «только зарядка» не подойдёт.")
        };
    }
}
