/*
 * Settles which of four languages the program's text appears in, and translates Russian source
 * strings into that language. Init normalizes the user's choice through Known, stores the raw
 * system language, and puts the result of Pick into Code; T, F and English read Code from then on.
 * Until Init runs, Code is "ru" and T returns the Russian text unchanged. Pick prefers an explicit
 * choice and otherwise asks FromSystem, which reduces a locale string such as "ro_RO.UTF-8" to its
 * first part. In does the lookup: Romanian and Ukrainian fall back to the English table, English
 * falls back to the Russian key itself, and Russian or any other code returns the key as given,
 * while F formats the result with the current culture.
 */
namespace Galvinex.Core;

/// <summary>
/// Language of the program's own words: Russian, Romanian, Ukrainian or English.
/// </summary>
public static class Lang
{
    /// <summary>
    /// Language code used by every lookup through T and F. Only Init changes it, and Init stores
    /// the result of Pick, which returns only "ru", "en", "ro" or "uk", so Code holds nothing else
    /// once set. Before Init runs it is "ru". Because In passes Russian through unchanged, any text
    /// translated that early appears in Russian, even on an English system. Calling Init again
    /// replaces the value, but strings already returned by T stay in the language that was in use
    /// when they were fetched.
    /// </summary>
    public static string Code { get; private set; } = "ru";
    /// <summary>
    /// True only when the language in use is English. That happens with an explicit "en" choice, or
    /// with "auto" on a system whose language is not Russian, Romanian or Ukrainian. It is false
    /// before Init, because Code starts as "ru". It compares against Code, not Choice, so a user
    /// who picked "auto" on an English system still gets true.
    /// </summary>
    public static bool English => Code == "en";
    /// <summary>
    /// What the user asked for, kept apart from Code. After Init it is one of "ru", "en", "ro",
    /// "uk" or "auto", because Init replaces anything Known rejects with "auto". The match is exact
    /// and case-sensitive, so "RU", " en" and "de" are all stored as "auto". Choice and Code differ
    /// exactly when Choice is "auto", because Code is then resolved from the system. For example,
    /// Choice "auto" with system language "uk-UA" gives Code "uk".
    /// </summary>
    public static string Choice { get; private set; } = "auto";
    /// <summary>
    /// The system language exactly as Init received it, with no trimming, lowercasing or cutting at
    /// separators; only null is turned into the empty string. So the raw value, such as
    /// "ro_RO.UTF-8", stays readable after Code has reduced it to "ro". Before Init, and after Init
    /// with null, it is empty, which FromSystem treats as English.
    /// </summary>
    public static string SystemLanguage { get; private set; } = string.Empty;

    /// <summary>
    /// Takes the user's choice and the system language and settles the language in use.
    /// </summary>
    public static void Init(string? choice, string? systemLanguage)
    {
        // Normalizes the choice before storing it. Known passes through only the four supported
        // codes, and everything else, null included, becomes "auto". This keeps Choice non-null
        // and gives one value meaning "follow the system". Because this runs first, the Pick call
        // below sees either a supported code or "auto". Known("auto") is null, so "auto" always
        // leads to FromSystem.
        Choice = Known(choice) ?? "auto";
        // This must be assigned before the next line, which passes the stored value into Pick.
        // Null becomes the empty string so the property is never null. FromSystem maps both null
        // and empty to "en", so the substitution does not change the resulting language.
        SystemLanguage = systemLanguage ?? string.Empty;
        // Settles the language from the two stored values. Init("en", "ru_RU") gives Code "en",
        // because an explicit choice wins. Init(null, "uk-UA") gives Choice "auto" and Code "uk".
        // Init("de", "fr_FR") gives Choice "auto" and Code "en". Code is assigned last, so T and F
        // keep returning text in the previous language until this line completes.
        Code = Pick(Choice, SystemLanguage);
    }

    /// <summary>
    /// The user's choice in its canonical form, or null for "auto" and anything else we do not know.
    /// </summary>
    public static string? Known(string? choice) => choice is "ru" or "en" or "ro" or "uk" ? choice : null;

    /// <summary>
    /// What actually runs: an explicit choice, or what the system is set to.
    /// </summary>
    public static string Pick(string? choice, string? systemLanguage)
    {
        // Depends only on its arguments and reads or writes no property, so a caller can find out
        // what a given choice would produce without changing Code. A supported code wins over any
        // system language. In every other case, including "auto", null, and unsupported or wrongly
        // cased codes, FromSystem decides. Pick("ro", "en_US") is "ro" and Pick("auto", "ru-RU")
        // is "ru". Pick("RO", "de_DE") is "en", because Known matches case-sensitively and "de" is
        // not a recognized system language.
        return Known(choice) ?? FromSystem(systemLanguage);
    }

    /// <summary>
    /// The system languages the program writes itself, and English for the rest.
    /// </summary>
    public static string FromSystem(string? language)
    {
        // Null and empty go straight to English. This is the path Init takes when no system
        // language was given, since Init stores null as the empty string. A string of only spaces
        // is not caught here but still ends in English, because it contains no separator and " "
        // matches no case below.
        if (string.IsNullOrEmpty(language)) return "en";
        // Finds the first of the four separators, so only the leading language part is compared.
        // "ru_RU.UTF-8" gives 2 and so "ru"; "uk-UA" gives 2 and so "uk". "en" has no separator,
        // so cut is -1 and the whole string is used. A string that starts with a separator, such
        // as "-RU", gives cut 0 and an empty prefix, which falls to English. Leading spaces are
        // not removed, so " ru" does not match.
        var cut = language.IndexOfAny(['-', '_', '.', '@']); // strip region and encoding
        // Lowercases with the invariant culture before matching, so "RU_ru" and "Uk-UA" are
        // recognized whatever the current culture's casing rules. Both "ro" and "mo" map to "ro".
        // Every other prefix, including "en", "de" or a longer one such as "rus", maps to "en".
        // The result is therefore always one of the four codes In handles, and that is why Code
        // never holds an unsupported value.
        return (cut < 0 ? language : language[..cut]).ToLowerInvariant() switch
        {
            "ru" => "ru",
            "ro" or "mo" => "ro",
            "uk" => "uk",
            _ => "en",
        };
    }

    /// <summary>
    /// Look a Russian string up in the current language. What is missed comes out in English.
    /// </summary>
    public static string T(string russian) => In(Code, russian);

    /// <summary>
    /// Look a Russian format string up in the current language and fill it in.
    /// </summary>
    public static string F(string russian, params object[] values)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(russian), values);

    /// <summary>
    /// A sentence the program has not learned yet goes out in English, not in Russian.
    /// Russian is left only for a choice the program never offered at all.
    /// </summary>
    public static string In(string language, string russian)
        => language switch
        {
            "en" => ToEnglish(russian),
            "ro" => Ro.TryGetValue(russian, out var r) ? r : ToEnglish(russian),
            "uk" => Uk.TryGetValue(russian, out var u) ? u : ToEnglish(russian),
            _ => russian, // Ru, and anything the program was never built for
        };

    /// <summary>
    /// Russian to English, as far as the table knows it. A sentence it
    /// does not know comes back as it is: the user sees and copies what the program said.
    /// </summary>
    public static string ToEnglish(string russian)
        => En.TryGetValue(russian, out var e) ? e : russian;

    /// <summary>
    /// Checks only the English table, using the ordinal comparer the table was built with, so the
    /// key must match character for character. An ellipsis "…" and three dots "..." are different
    /// keys, as are different quote marks. True means ToEnglish will return a translation rather
    /// than the Russian text; it says nothing about the Romanian or Ukrainian tables. Passing null
    /// throws from Dictionary.ContainsKey rather than returning false.
    /// </summary>
    public static bool Knows(string russian) => En.ContainsKey(russian);
    /// <summary>
    /// Tells whether In(language, russian) would find the text in that language's own table. For
    /// "ro" and "uk", false means In falls back to ToEnglish, which may itself return the Russian
    /// key; this method does not say whether that English fallback exists. Every other code, "ru"
    /// included, returns true, because In returns the Russian text unchanged for them. In that case
    /// russian is never looked at, so even null gives true. Case matters: "EN" is not "en", so it
    /// returns true.
    /// </summary>
    public static bool Knows(string language, string russian) => language switch
    {
        "ro" => Ro.ContainsKey(russian),
        "uk" => Uk.ContainsKey(russian),
        "en" => En.ContainsKey(russian),
        _ => true,
    };

    /// <summary>
    /// The English of the program's messages. An English sentence that is
    /// missing here shows the Russian text in an English copy of the program.
    /// Every "{0}" is in the same place as in the Russian original.
    /// </summary>
    private static readonly Dictionary<string, string> En = new(StringComparer.Ordinal)
    {
        ["AssistiveTouch: включите."] = "Turn on AssistiveTouch.",
        ["Bluetooth на Mac"] = "Bluetooth on the Mac",
        ["Bluetooth на Mac выключен."] = "Bluetooth on the Mac is off.",
        ["Bluetooth на Mac выключен: нажатия не дойдут."] = "Bluetooth on the Mac is off: taps will not reach the iPhone.",
        ["Bluetooth на Mac перезапускается."] = "Bluetooth on the Mac is restarting.",
        ["Bluetooth на Mac перезапускается…"] = "Bluetooth on the Mac is restarting…",
        ["CBPeripheralManager не создан"] = "CBPeripheralManager was not created",
        ["CoreBluetooth не найден"] = "CoreBluetooth not found",
        ["Mac не разрешил его программе."] = "The Mac has not allowed the program to use it.",
        ["Mac не разрешил показывать экран iPhone."] = "The Mac has not allowed showing the iPhone’s screen.",
        ["Mac не разрешил программе Bluetooth: нажатия не дойдут."] = "The Mac has not allowed the program to use Bluetooth: taps will not reach the iPhone.",
        ["Mac не разрешил программе пользоваться Bluetooth."] = "The Mac has not allowed the program to use Bluetooth.",
        ["Mac спросит при первом подключении."] = "The Mac will ask the first time the iPhone is connected.",
        ["Galvinex iPhone {0}. Картинка по кабелю, управление по Bluetooth."] = "Galvinex iPhone {0}. Picture over the cable, control over Bluetooth.",
        ["iPhone (показ)"] = "iPhone (demo)",
        ["iPhone {0} в {1}.png"] = "iPhone {0} at {1}.png",
        ["iPhone виден."] = "The iPhone is seen.",
        ["iPhone найден"] = "iPhone found",
        ["iPhone не виден"] = "The iPhone is not seen",
        ["iPhone не отвечает на нажатия. Включите на нём AssistiveTouch."] = "The iPhone does not respond to taps. Turn on AssistiveTouch on it.",
        ["iPhone не отвечает. Обычно выключен AssistiveTouch."] = "The iPhone does not respond. Usually AssistiveTouch is off.",
        ["iPhone не подключён"] = "The iPhone is not connected",
        ["iPhone не подключён по Bluetooth"] = "The iPhone is not connected over Bluetooth",
        ["iPhone не подключён по Bluetooth: нажатия не дойдут."] = "The iPhone is not connected over Bluetooth: taps will not reach it.",
        ["iPhone отвечает."] = "The iPhone responds.",
        ["iPhone по Bluetooth"] = "iPhone over Bluetooth",
        ["iPhone по кабелю не виден."] = "No iPhone is seen on the cable.",
        ["iPhone подключается по Bluetooth…"] = "The iPhone is connecting over Bluetooth…",
        ["{0} не найден"] = "{0} not found",
        ["«Домой» жестом"] = "Home by gesture",
        ["Авто"] = "Auto",
        ["Без него iPhone не слушается мыши."] = "Without it the iPhone ignores a mouse.",
        ["В прошлый раз программа закрылась, когда включала картинку."] = "Last time the program closed while it was starting the picture.",
        ["Вижу «{0}»."] = "“{0}” is seen.",
        ["Включаю картинку…"] = "Starting the picture…",
        ["Включаю…"] = "Starting…",
        ["Включить"] = "Turn on",
        ["Включить AssistiveTouch"] = "Turn on AssistiveTouch",
        ["Включён, Mac виден телефону."] = "On; the iPhone can see the Mac.",
        ["Включён, готовлю управление…"] = "On; getting the control ready…",
        ["Всё работает"] = "Everything works",
        ["Выберите «{0}» или имя этого Mac."] = "Choose “{0}” or the name of this Mac.",
        ["Выключен."] = "Off.",
        ["Готово"] = "Done",
        ["Делается один раз. Потом iPhone подключается сам."] = "This is done once. After that the iPhone connects by itself.",
        ["Диагностика"] = "Diagnostics",
        ["Домой"] = "Home",
        ["Доступ к «Камере»"] = "Camera access",
        ["Если Mac спросит про аксессуар, нажмите «Разрешить»."] = "If the Mac asks about an accessory, click Allow.",
        ["Ещё"] = "More",
        ["Завершить «{0}»"] = "Quit {0}",
        ["Закрыть"] = "Close",
        ["Заметка {0}"] = "Note {0}",
        ["Заметки"] = "Notes",
        ["Запускаюсь…"] = "Starting…",
        ["Запускаю…"] = "Starting…",
        ["Запустить"] = "Start",
        ["Затем подключите заново, как в первый раз."] = "Then connect again, as the first time.",
        ["Идёт."] = "Coming.",
        ["Кабель"] = "Cable",
        ["Как в первый раз"] = "As the first time",
        ["Как включить"] = "How to turn it on",
        ["Как на Mac: русский, румынский или украинский, если macOS на одном из них, иначе английский."] = "As on the Mac: Russian, Romanian or Ukrainian if macOS is in one of them, otherwise English.",
        ["Как подключить"] = "How to connect",
        ["Как подключить управление"] = "How to connect the control",
        ["Камера"] = "Camera",
        ["Картинка"] = "Picture",
        ["Картинка есть, управление не подключено"] = "Picture on, control not connected",
        ["Картинка не запущена"] = "The picture is not started",
        ["Картинка не идёт"] = "The picture is not coming",
        ["Картинка остановилась"] = "The picture has stopped",
        ["Карты"] = "Maps",
        ["Клавиатура iPhone"] = "iPhone keyboard",
        ["Клавиатура на экране iPhone"] = "On-screen keyboard of the iPhone",
        ["Клавиатура печатает в iPhone. Esc: вернуть её Mac"] = "The keyboard types into the iPhone. Esc gives it back to the Mac",
        ["Менять язык iPhone вместе с языком Mac"] = "Switch the iPhone keyboard language along with the Mac",
        ["Музыка"] = "Music",
        ["На iPhone: Настройки, Универсальный доступ, Касание, AssistiveTouch. Включите."] = "On the iPhone: Settings, Accessibility, Touch, AssistiveTouch. Turn it on.",
        ["На iPhone: Настройки, Универсальный доступ, Касание."] = "On the iPhone: Settings, Accessibility, Touch.",
        ["На вопрос «Доверять этому компьютеру?» ответьте «Доверять»."] = "When it asks “Trust This Computer?”, tap Trust.",
        ["На экране iPhone появится кружок-указатель."] = "A round pointer appears on the iPhone’s screen.",
        ["На этом Mac нет подходящего Bluetooth."] = "This Mac has no suitable Bluetooth.",
        ["На этом Mac нет подходящего Bluetooth: управлять не получится."] = "This Mac has no suitable Bluetooth: control will not work.",
        ["Нажатия"] = "Taps",
        ["Нажмите на картинку, и я проверю."] = "Click the picture and I will check.",
        ["Настройки"] = "Settings",
        ["Не давать экрану iPhone гаснуть"] = "Keep the iPhone’s screen awake",
        ["Не запущен."] = "Not started.",
        ["Не идёт. Причина записана в отчёт."] = "Not coming. The reason is in the report.",
        ["Не идёт. Разблокируйте iPhone."] = "Not coming. Unlock the iPhone.",
        ["Не находит?"] = "Not found?",
        ["Не подключено"] = "Not connected",
        ["Не подключён."] = "Not connected.",
        ["Не подходит для управления."] = "Not suitable for control.",
        ["Не получается?"] = "Not working?",
        ["Не помогло: на iPhone в Настройки, Bluetooth нажмите (i) у этого Mac и «Забыть»."] = "Did not help: on the iPhone, in Settings, Bluetooth, tap (i) next to this Mac and then Forget This Device.",
        ["Не появился: другой кабель или другой разъём. Кабель «только зарядка» не подойдёт."] = "Still not there: try another cable or another port. A charge-only cable will not work.",
        ["Не проверяю: картинка не запущена."] = "Not checked: the picture is not started.",
        ["Не удалось включить управление по Bluetooth."] = "Could not turn on control over Bluetooth.",
        ["Не удалось включить управление по Bluetooth: {0}"] = "Could not turn on control over Bluetooth: {0}",
        ["Не удалось показать экран iPhone"] = "Could not show the iPhone’s screen",
        ["Не удалось сохранить снимок"] = "Could not save the screenshot",
        ["Нет дополнительного текста"] = "No additional text",
        ["Нет картинки для снимка"] = "No picture to take a screenshot of",
        ["Нужен доступ к «Камере»"] = "Camera access is needed",
        ["О программе «{0}»"] = "About {0}",
        ["Осталось подключить управление (один раз)."] = "One step left: connect the control (once only).",
        ["Отключите кабель, подключите снова и разблокируйте iPhone."] = "Unplug the cable, plug it in again and unlock the iPhone.",
        ["Откройте Системные настройки вручную"] = "Open System Settings yourself",
        ["Открыть настройки"] = "Open Settings",
        ["Отчёт можно вставить в сообщение. В нём нет того, что вы печатали."] = "The report can be pasted into a message. It has nothing of what you typed.",
        ["Отчёт скопирован"] = "Report copied",
        ["Пара не создаётся: откройте на Mac настройки Bluetooth, оставьте их открытыми и повторите."] = "If pairing fails: open Bluetooth settings on the Mac, leave them open and try again.",
        ["Перезапускается…"] = "Restarting…",
        ["Повторить"] = "Try again",
        ["Погода"] = "Weather",
        ["Подключается…"] = "Connecting…",
        ["Подключите iPhone кабелем"] = "Connect the iPhone with a cable",
        ["Подключить управление"] = "Connect the control",
        ["Подключён."] = "Connected.",
        ["Подключён. Экран iPhone спит."] = "Connected. The iPhone’s screen is asleep.",
        ["Подходит, если на iPhone два языка."] = "Suits an iPhone with two keyboard languages.",
        ["Поиск"] = "Search",
        ["Показать журнал"] = "Show the log",
        ["Попробовать снова"] = "Try again",
        ["Почта"] = "Mail",
        ["Появится после кабеля."] = "Will show once the cable is in.",
        ["Проверьте кабель и разблокируйте iPhone."] = "Check the cable and unlock the iPhone.",
        ["Проверьте, что на iPhone включены Bluetooth и AssistiveTouch."] = "Check that Bluetooth and AssistiveTouch are on on the iPhone.",
        ["Проверю, когда будут картинка и Bluetooth."] = "Will check once the picture and Bluetooth are on.",
        ["Разблокируйте iPhone."] = "Unlock the iPhone.",
        ["Разблокируйте iPhone. Если он спросит, нажмите «Доверять»."] = "Unlock the iPhone. If it asks, tap Trust.",
        ["Разблокируйте iPhone. Не помогло: отключите кабель и подключите снова."] = "Unlock the iPhone. If that does not help, unplug the cable and plug it in again.",
        ["Разрешить"] = "Allow",
        ["Разрешён."] = "Allowed.",
        ["Скопировать отчёт"] = "Copy the report",
        ["Скорость прокрутки"] = "Scrolling speed",
        ["Скрыть"] = "Hide",
        ["Следующий язык iPhone"] = "Next iPhone keyboard language",
        ["Сначала Bluetooth на Mac."] = "Bluetooth on the Mac comes first.",
        ["Снимок сохранён на рабочий стол"] = "Screenshot saved to the desktop",
        ["Снимок экрана iPhone"] = "Screenshot of the iPhone",
        ["Согласитесь создать пару: на iPhone и, если спросит, на Mac."] = "Accept the pairing on the iPhone and, if it asks, on the Mac.",
        ["Сообщения"] = "Messages",
        ["Так Mac называет показ экрана iPhone по кабелю. Разрешите его для «Galvinex iPhone»."] = "That is how the Mac names the iPhone’s screen coming over the cable. Allow it for Galvinex iPhone.",
        ["Там же ниже: Устройства, затем Устройства Bluetooth. Не в обычных настройках Bluetooth."] = "Lower on the same screen: Devices, then Bluetooth Devices. Not in the usual Bluetooth settings.",
        ["Телефон"] = "Phone",
        ["Третье «Домой» подряд пропущено"] = "A third Home in a row was skipped",
        ["Узнаю после доступа к «Камере»."] = "Will know once Camera access is given.",
        ["Управление есть, картинки нет"] = "Control on, no picture",
        ["Управление не включилось."] = "The control did not start.",
        ["Управление не запущено: в прошлый раз программа на нём закрылась."] = "The control is not started: last time the program closed while starting it.",
        ["Управление по Bluetooth не включилось."] = "Control over Bluetooth did not start.",
        ["Управление подключено"] = "Control connected",
        ["Файлы"] = "Files",
        ["Фото"] = "Photos",
        ["Часы"] = "Clock",
        ["Что делать"] = "What to do",
        ["Щелчок: нажатие. Удержание: долгое нажатие. Два пальца: прокрутка. Правая кнопка: «Домой». Esc: клавиатура снова у Mac."] = "Click: a tap. Hold: a long press. Two fingers: scrolling. Right click: Home. Esc: the keyboard goes back to the Mac.",
        ["Язык iPhone"] = "iPhone keyboard language",
        ["Язык iPhone переключён. Нажмите ещё раз для следующего"] = "iPhone keyboard language switched. Press again for the next one",
        ["Язык программы · Language"] = "Language"
    };

    /// <summary>
    /// The Romanian of the program's messages. What is missing here does not break anything:
    /// Romanian falls back to English.
    /// Every "{0}" is in the same place as in the Russian original.
    /// </summary>
    private static readonly Dictionary<string, string> Ro = new(StringComparer.Ordinal)
    {
        ["AssistiveTouch: включите."] = "Activați AssistiveTouch.",
        ["Bluetooth на Mac"] = "Bluetooth pe Mac",
        ["Bluetooth на Mac выключен."] = "Bluetooth-ul Mac-ului este oprit.",
        ["Bluetooth на Mac выключен: нажатия не дойдут."] = "Bluetooth-ul Mac-ului este oprit: atingerile nu vor ajunge la iPhone.",
        ["Bluetooth на Mac перезапускается."] = "Bluetooth-ul Mac-ului repornește.",
        ["Bluetooth на Mac перезапускается…"] = "Bluetooth-ul Mac-ului repornește…",
        ["CBPeripheralManager не создан"] = "CBPeripheralManager nu a fost creat",
        ["CoreBluetooth не найден"] = "CoreBluetooth nu a fost găsit",
        ["Mac не разрешил его программе."] = "Mac-ul nu a permis programului să-l folosească.",
        ["Mac не разрешил показывать экран iPhone."] = "Mac-ul nu a permis afișarea ecranului iPhone-ului.",
        ["Mac не разрешил программе Bluetooth: нажатия не дойдут."] = "Mac-ul nu a permis programului să folosească Bluetooth: atingerile nu vor ajunge la iPhone.",
        ["Mac не разрешил программе пользоваться Bluetooth."] = "Mac-ul nu a permis programului să folosească Bluetooth.",
        ["Mac спросит при первом подключении."] = "Mac-ul va întreba la prima conectare a iPhone-ului.",
        ["Galvinex iPhone {0}. Картинка по кабелю, управление по Bluetooth."] = "Galvinex iPhone {0}. Imaginea prin cablu, controlul prin Bluetooth.",
        ["iPhone (показ)"] = "iPhone (demonstrație)",
        ["iPhone {0} в {1}.png"] = "iPhone {0} la {1}.png",
        ["iPhone виден."] = "iPhone-ul se vede.",
        ["iPhone найден"] = "iPhone găsit",
        ["iPhone не виден"] = "iPhone-ul nu se vede",
        ["iPhone не отвечает на нажатия. Включите на нём AssistiveTouch."] = "iPhone-ul nu răspunde la atingeri. Activați pe el AssistiveTouch.",
        ["iPhone не отвечает. Обычно выключен AssistiveTouch."] = "iPhone-ul nu răspunde. De obicei AssistiveTouch este dezactivat.",
        ["iPhone не подключён"] = "iPhone-ul nu este conectat",
        ["iPhone не подключён по Bluetooth"] = "iPhone-ul nu este conectat prin Bluetooth",
        ["iPhone не подключён по Bluetooth: нажатия не дойдут."] = "iPhone-ul nu este conectat prin Bluetooth: atingerile nu vor ajunge la el.",
        ["iPhone отвечает."] = "iPhone-ul răspunde.",
        ["iPhone по Bluetooth"] = "iPhone prin Bluetooth",
        ["iPhone по кабелю не виден."] = "Niciun iPhone nu se vede pe cablu.",
        ["iPhone подключается по Bluetooth…"] = "iPhone-ul se conectează prin Bluetooth…",
        ["{0} не найден"] = "{0} nu a fost găsit",
        ["«Домой» жестом"] = "Acasă prin gest",
        ["Авто"] = "Auto",
        ["Без него iPhone не слушается мыши."] = "Fără el, iPhone-ul nu ascultă de mouse.",
        ["В прошлый раз программа закрылась, когда включала картинку."] = "Data trecută programul s-a închis în timp ce pornea imaginea.",
        ["Вижу «{0}»."] = "Se vede „{0}”.",
        ["Включаю картинку…"] = "Pornesc imaginea…",
        ["Включаю…"] = "Pornesc…",
        ["Включить"] = "Activează",
        ["Включить AssistiveTouch"] = "Activează AssistiveTouch",
        ["Включён, Mac виден телефону."] = "Pornit; iPhone-ul vede Mac-ul.",
        ["Включён, готовлю управление…"] = "Pornit; pregătesc controlul…",
        ["Всё работает"] = "Totul funcționează",
        ["Выберите «{0}» или имя этого Mac."] = "Alegeți „{0}” sau numele acestui Mac.",
        ["Выключен."] = "Oprit.",
        ["Готово"] = "Gata",
        ["Делается один раз. Потом iPhone подключается сам."] = "Se face o singură dată. După aceea iPhone-ul se conectează singur.",
        ["Диагностика"] = "Diagnosticare",
        ["Домой"] = "Acasă",
        ["Доступ к «Камере»"] = "Acces la „Cameră”",
        ["Если Mac спросит про аксессуар, нажмите «Разрешить»."] = "Dacă Mac-ul întreabă despre un accesoriu, faceți clic pe „Permiteți”.",
        ["Ещё"] = "Mai multe",
        ["Завершить «{0}»"] = "Închide {0}",
        ["Закрыть"] = "Închide",
        ["Заметка {0}"] = "Notița {0}",
        ["Заметки"] = "Notițe",
        ["Запускаюсь…"] = "Pornesc…",
        ["Запускаю…"] = "Pornesc…",
        ["Запустить"] = "Pornește",
        ["Затем подключите заново, как в первый раз."] = "Apoi conectați din nou, ca prima dată.",
        ["Идёт."] = "Vine.",
        ["Кабель"] = "Cablu",
        ["Как в первый раз"] = "Ca prima dată",
        ["Как включить"] = "Cum se activează",
        ["Как на Mac: русский, румынский или украинский, если macOS на одном из них, иначе английский."] = "Ca pe Mac: rusă, română sau ucraineană, dacă macOS este într-una dintre ele, altfel engleză.",
        ["Как подключить"] = "Cum se conectează",
        ["Как подключить управление"] = "Cum se conectează controlul",
        ["Камера"] = "Cameră",
        ["Картинка"] = "Imagine",
        ["Картинка есть, управление не подключено"] = "Imagine da, controlul nu este conectat",
        ["Картинка не запущена"] = "Imaginea nu este pornită",
        ["Картинка не идёт"] = "Imaginea nu vine",
        ["Картинка остановилась"] = "Imaginea s-a oprit",
        ["Карты"] = "Hărți",
        ["Клавиатура iPhone"] = "Tastatura iPhone",
        ["Клавиатура на экране iPhone"] = "Tastatura de pe ecranul iPhone-ului",
        ["Клавиатура печатает в iPhone. Esc: вернуть её Mac"] = "Tastatura scrie în iPhone. Esc o dă înapoi Mac-ului",
        ["Менять язык iPhone вместе с языком Mac"] = "Schimbă limba iPhone-ului odată cu limba Mac-ului",
        ["Музыка"] = "Muzică",
        ["На iPhone: Настройки, Универсальный доступ, Касание, AssistiveTouch. Включите."] = "Pe iPhone: Configurări, Accesibilitate, Atingere, AssistiveTouch. Activați-l.",
        ["На iPhone: Настройки, Универсальный доступ, Касание."] = "Pe iPhone: Configurări, Accesibilitate, Atingere.",
        ["На вопрос «Доверять этому компьютеру?» ответьте «Доверять»."] = "Când întreabă „Aveți încredere în acest computer?”, atingeți „Încredere”.",
        ["На экране iPhone появится кружок-указатель."] = "Pe ecranul iPhone-ului apare un indicator rotund.",
        ["На этом Mac нет подходящего Bluetooth."] = "Acest Mac nu are un Bluetooth potrivit.",
        ["На этом Mac нет подходящего Bluetooth: управлять не получится."] = "Acest Mac nu are un Bluetooth potrivit: controlul nu va funcționa.",
        ["Нажатия"] = "Atingeri",
        ["Нажмите на картинку, и я проверю."] = "Faceți clic pe imagine și verific.",
        ["Настройки"] = "Configurări",
        ["Не давать экрану iPhone гаснуть"] = "Nu lăsa ecranul iPhone-ului să se stingă",
        ["Не запущен."] = "Nepornit.",
        ["Не идёт. Причина записана в отчёт."] = "Nu vine. Motivul este în raport.",
        ["Не идёт. Разблокируйте iPhone."] = "Nu vine. Deblocați iPhone-ul.",
        ["Не находит?"] = "Nu-l găsește?",
        ["Не подключено"] = "Neconectat",
        ["Не подключён."] = "Neconectat.",
        ["Не подходит для управления."] = "Nu este potrivit pentru control.",
        ["Не получается?"] = "Nu merge?",
        ["Не помогло: на iPhone в Настройки, Bluetooth нажмите (i) у этого Mac и «Забыть»."] = "Nu a ajutat: pe iPhone, în Configurări, Bluetooth, atingeți (i) lângă acest Mac și apoi „Ignorați acest dispozitiv”.",
        ["Не появился: другой кабель или другой разъём. Кабель «только зарядка» не подойдёт."] = "Tot nu apare: încercați alt cablu sau alt port. Un cablu „doar pentru încărcare” nu merge.",
        ["Не проверяю: картинка не запущена."] = "Nu verific: imaginea nu este pornită.",
        ["Не удалось включить управление по Bluetooth."] = "Controlul prin Bluetooth nu a putut fi pornit.",
        ["Не удалось включить управление по Bluetooth: {0}"] = "Controlul prin Bluetooth nu a putut fi pornit: {0}",
        ["Не удалось показать экран iPhone"] = "Ecranul iPhone-ului nu a putut fi afișat",
        ["Не удалось сохранить снимок"] = "Captura de ecran nu a putut fi salvată",
        ["Нет дополнительного текста"] = "Niciun text suplimentar",
        ["Нет картинки для снимка"] = "Nu există imagine pentru captură",
        ["Нужен доступ к «Камере»"] = "E nevoie de acces la „Cameră”",
        ["О программе «{0}»"] = "Despre {0}",
        ["Осталось подключить управление (один раз)."] = "Mai rămâne un pas: conectați controlul (o singură dată).",
        ["Отключите кабель, подключите снова и разблокируйте iPhone."] = "Deconectați cablul, conectați-l din nou și deblocați iPhone-ul.",
        ["Откройте Системные настройки вручную"] = "Deschideți singur Configurări sistem",
        ["Открыть настройки"] = "Deschide configurările",
        ["Отчёт можно вставить в сообщение. В нём нет того, что вы печатали."] = "Raportul poate fi lipit într-un mesaj. Nu conține nimic din ce ați tastat.",
        ["Отчёт скопирован"] = "Raport copiat",
        ["Пара не создаётся: откройте на Mac настройки Bluetooth, оставьте их открытыми и повторите."] = "Dacă asocierea nu reușește: deschideți pe Mac configurările Bluetooth, lăsați-le deschise și încercați din nou.",
        ["Перезапускается…"] = "Repornește…",
        ["Повторить"] = "Încearcă din nou",
        ["Погода"] = "Vremea",
        ["Подключается…"] = "Se conectează…",
        ["Подключите iPhone кабелем"] = "Conectați iPhone-ul cu un cablu",
        ["Подключить управление"] = "Conectează controlul",
        ["Подключён."] = "Conectat.",
        ["Подключён. Экран iPhone спит."] = "Conectat. Ecranul iPhone-ului doarme.",
        ["Подходит, если на iPhone два языка."] = "Potrivit pentru un iPhone cu două limbi de tastatură.",
        ["Поиск"] = "Căutare",
        ["Показать журнал"] = "Arată jurnalul",
        ["Попробовать снова"] = "Încearcă din nou",
        ["Почта"] = "Mail",
        ["Появится после кабеля."] = "Se va vedea după cablu.",
        ["Проверьте кабель и разблокируйте iPhone."] = "Verificați cablul și deblocați iPhone-ul.",
        ["Проверьте, что на iPhone включены Bluetooth и AssistiveTouch."] = "Verificați ca pe iPhone să fie activate Bluetooth și AssistiveTouch.",
        ["Проверю, когда будут картинка и Bluetooth."] = "Verific când vor fi imaginea și Bluetooth-ul.",
        ["Разблокируйте iPhone."] = "Deblocați iPhone-ul.",
        ["Разблокируйте iPhone. Если он спросит, нажмите «Доверять»."] = "Deblocați iPhone-ul. Dacă întreabă, atingeți „Încredere”.",
        ["Разблокируйте iPhone. Не помогло: отключите кабель и подключите снова."] = "Deblocați iPhone-ul. Dacă nu ajută, deconectați cablul și conectați-l din nou.",
        ["Разрешить"] = "Permite",
        ["Разрешён."] = "Permis.",
        ["Скопировать отчёт"] = "Copiază raportul",
        ["Скорость прокрутки"] = "Viteza derulării",
        ["Скрыть"] = "Ascunde",
        ["Следующий язык iPhone"] = "Următoarea limbă a iPhone-ului",
        ["Сначала Bluetooth на Mac."] = "Mai întâi Bluetooth-ul Mac-ului.",
        ["Снимок сохранён на рабочий стол"] = "Captura de ecran a fost salvată pe desktop",
        ["Снимок экрана iPhone"] = "Captură de ecran a iPhone-ului",
        ["Согласитесь создать пару: на iPhone и, если спросит, на Mac."] = "Acceptați asocierea pe iPhone și, dacă întreabă, pe Mac.",
        ["Сообщения"] = "Mesaje",
        ["Так Mac называет показ экрана iPhone по кабелю. Разрешите его для «Galvinex iPhone»."] = "Așa numește Mac-ul ecranul iPhone-ului care vine prin cablu. Permiteți-l pentru Galvinex iPhone.",
        ["Там же ниже: Устройства, затем Устройства Bluetooth. Не в обычных настройках Bluetooth."] = "Mai jos pe același ecran: Dispozitive, apoi Dispozitive Bluetooth. Nu în configurările Bluetooth obișnuite.",
        ["Телефон"] = "Telefon",
        ["Третье «Домой» подряд пропущено"] = "Al treilea Acasă la rând a fost omis",
        ["Узнаю после доступа к «Камере»."] = "Voi ști după accesul la „Cameră”.",
        ["Управление есть, картинки нет"] = "Control da, imagine nu",
        ["Управление не включилось."] = "Controlul nu a pornit.",
        ["Управление не запущено: в прошлый раз программа на нём закрылась."] = "Controlul nu este pornit: data trecută programul s-a închis în timp ce îl pornea.",
        ["Управление по Bluetooth не включилось."] = "Controlul prin Bluetooth nu a pornit.",
        ["Управление подключено"] = "Control conectat",
        ["Файлы"] = "Fișiere",
        ["Фото"] = "Poze",
        ["Часы"] = "Ceas",
        ["Что делать"] = "Ce trebuie făcut",
        ["Щелчок: нажатие. Удержание: долгое нажатие. Два пальца: прокрутка. Правая кнопка: «Домой». Esc: клавиатура снова у Mac."] = "Clic: atingere. Ținere: apăsare lungă. Două degete: derulare. Clic dreapta: Acasă. Esc: tastatura revine la Mac.",
        ["Язык iPhone"] = "Limba iPhone",
        ["Язык iPhone переключён. Нажмите ещё раз для следующего"] = "Limba iPhone-ului a fost schimbată. Apăsați din nou pentru următoarea",
        ["Язык программы · Language"] = "Limba programului · Language"
    };

    /// <summary>
    /// The Ukrainian of the program's messages. What is missing here does not break anything:
    /// Ukrainian falls back to English.
    /// Every "{0}" is in the same place as in the Russian original.
    /// </summary>
    private static readonly Dictionary<string, string> Uk = new(StringComparer.Ordinal)
    {
        ["AssistiveTouch: включите."] = "Увімкніть AssistiveTouch.",
        ["Bluetooth на Mac"] = "Bluetooth на Mac",
        ["Bluetooth на Mac выключен."] = "Bluetooth на Mac вимкнено.",
        ["Bluetooth на Mac выключен: нажатия не дойдут."] = "Bluetooth на Mac вимкнено: натискання не дійдуть.",
        ["Bluetooth на Mac перезапускается."] = "Bluetooth на Mac перезапускається.",
        ["Bluetooth на Mac перезапускается…"] = "Bluetooth на Mac перезапускається…",
        ["CBPeripheralManager не создан"] = "CBPeripheralManager не створено",
        ["CoreBluetooth не найден"] = "CoreBluetooth не знайдено",
        ["Mac не разрешил его программе."] = "Mac не дозволив програмі ним користуватися.",
        ["Mac не разрешил показывать экран iPhone."] = "Mac не дозволив показувати екран iPhone.",
        ["Mac не разрешил программе Bluetooth: нажатия не дойдут."] = "Mac не дозволив програмі Bluetooth: натискання не дійдуть.",
        ["Mac не разрешил программе пользоваться Bluetooth."] = "Mac не дозволив програмі користуватися Bluetooth.",
        ["Mac спросит при первом подключении."] = "Mac запитає під час першого підключення.",
        ["Galvinex iPhone {0}. Картинка по кабелю, управление по Bluetooth."] = "Galvinex iPhone {0}. Зображення кабелем, керування через Bluetooth.",
        ["iPhone (показ)"] = "iPhone (показ)",
        ["iPhone {0} в {1}.png"] = "iPhone {0} о {1}.png",
        ["iPhone виден."] = "iPhone видно.",
        ["iPhone найден"] = "iPhone знайдено",
        ["iPhone не виден"] = "iPhone не видно",
        ["iPhone не отвечает на нажатия. Включите на нём AssistiveTouch."] = "iPhone не відповідає на натискання. Увімкніть на ньому AssistiveTouch.",
        ["iPhone не отвечает. Обычно выключен AssistiveTouch."] = "iPhone не відповідає. Зазвичай вимкнено AssistiveTouch.",
        ["iPhone не подключён"] = "iPhone не підключено",
        ["iPhone не подключён по Bluetooth"] = "iPhone не підключено через Bluetooth",
        ["iPhone не подключён по Bluetooth: нажатия не дойдут."] = "iPhone не підключено через Bluetooth: натискання не дійдуть.",
        ["iPhone отвечает."] = "iPhone відповідає.",
        ["iPhone по Bluetooth"] = "iPhone через Bluetooth",
        ["iPhone по кабелю не виден."] = "iPhone через кабель не видно.",
        ["iPhone подключается по Bluetooth…"] = "iPhone підключається через Bluetooth…",
        ["{0} не найден"] = "{0} не знайдено",
        ["«Домой» жестом"] = "«Додому» жестом",
        ["Авто"] = "Авто",
        ["Без него iPhone не слушается мыши."] = "Без нього iPhone не слухається миші.",
        ["В прошлый раз программа закрылась, когда включала картинку."] = "Минулого разу програма закрилася, коли вмикала зображення.",
        ["Вижу «{0}»."] = "Видно «{0}».",
        ["Включаю картинку…"] = "Вмикаю зображення…",
        ["Включаю…"] = "Вмикаю…",
        ["Включить"] = "Увімкнути",
        ["Включить AssistiveTouch"] = "Увімкнути AssistiveTouch",
        ["Включён, Mac виден телефону."] = "Увімкнено, телефон бачить Mac.",
        ["Включён, готовлю управление…"] = "Увімкнено, готую керування…",
        ["Всё работает"] = "Усе працює",
        ["Выберите «{0}» или имя этого Mac."] = "Виберіть «{0}» або ім’я цього Mac.",
        ["Выключен."] = "Вимкнено.",
        ["Готово"] = "Готово",
        ["Делается один раз. Потом iPhone подключается сам."] = "Робиться один раз. Потім iPhone підключається сам.",
        ["Диагностика"] = "Діагностика",
        ["Домой"] = "Додому",
        ["Доступ к «Камере»"] = "Доступ до «Камери»",
        ["Если Mac спросит про аксессуар, нажмите «Разрешить»."] = "Якщо Mac запитає про аксесуар, натисніть «Дозволити».",
        ["Ещё"] = "Ще",
        ["Завершить «{0}»"] = "Завершити «{0}»",
        ["Закрыть"] = "Закрити",
        ["Заметка {0}"] = "Нотатка {0}",
        ["Заметки"] = "Нотатки",
        ["Запускаюсь…"] = "Запускаюся…",
        ["Запускаю…"] = "Запускаю…",
        ["Запустить"] = "Запустити",
        ["Затем подключите заново, как в первый раз."] = "Потім підключіть знову, як уперше.",
        ["Идёт."] = "Надходить.",
        ["Кабель"] = "Кабель",
        ["Как в первый раз"] = "Як уперше",
        ["Как включить"] = "Як увімкнути",
        ["Как на Mac: русский, румынский или украинский, если macOS на одном из них, иначе английский."] = "Як на Mac: російська, румунська чи українська, якщо macOS однією з них, інакше англійська.",
        ["Как подключить"] = "Як підключити",
        ["Как подключить управление"] = "Як підключити керування",
        ["Камера"] = "Камера",
        ["Картинка"] = "Зображення",
        ["Картинка есть, управление не подключено"] = "Зображення є, керування не підключено",
        ["Картинка не запущена"] = "Зображення не запущено",
        ["Картинка не идёт"] = "Зображення не надходить",
        ["Картинка остановилась"] = "Зображення зупинилося",
        ["Карты"] = "Карти",
        ["Клавиатура iPhone"] = "Клавіатура iPhone",
        ["Клавиатура на экране iPhone"] = "Клавіатура на екрані iPhone",
        ["Клавиатура печатает в iPhone. Esc: вернуть её Mac"] = "Клавіатура друкує в iPhone. Esc: повернути її Mac",
        ["Менять язык iPhone вместе с языком Mac"] = "Змінювати мову iPhone разом із мовою Mac",
        ["Музыка"] = "Музика",
        ["На iPhone: Настройки, Универсальный доступ, Касание, AssistiveTouch. Включите."] = "На iPhone: Параметри, Доступність, Дотик, AssistiveTouch. Увімкніть.",
        ["На iPhone: Настройки, Универсальный доступ, Касание."] = "На iPhone: Параметри, Доступність, Дотик.",
        ["На вопрос «Доверять этому компьютеру?» ответьте «Доверять»."] = "На запитання «Довіряти цьому комп’ютеру?» відповідайте «Довіряти».",
        ["На экране iPhone появится кружок-указатель."] = "На екрані iPhone з’явиться кружечок-вказівник.",
        ["На этом Mac нет подходящего Bluetooth."] = "На цьому Mac немає відповідного Bluetooth.",
        ["На этом Mac нет подходящего Bluetooth: управлять не получится."] = "На цьому Mac немає відповідного Bluetooth: керувати не вийде.",
        ["Нажатия"] = "Натискання",
        ["Нажмите на картинку, и я проверю."] = "Натисніть на зображення, і я перевірю.",
        ["Настройки"] = "Параметри",
        ["Не давать экрану iPhone гаснуть"] = "Не давати екрану iPhone гаснути",
        ["Не запущен."] = "Не запущено.",
        ["Не идёт. Причина записана в отчёт."] = "Не надходить. Причину записано у звіт.",
        ["Не идёт. Разблокируйте iPhone."] = "Не надходить. Розблокуйте iPhone.",
        ["Не находит?"] = "Не знаходить?",
        ["Не подключено"] = "Не підключено",
        ["Не подключён."] = "Не підключено.",
        ["Не подходит для управления."] = "Не підходить для керування.",
        ["Не получается?"] = "Не виходить?",
        ["Не помогло: на iPhone в Настройки, Bluetooth нажмите (i) у этого Mac и «Забыть»."] = "Не допомогло: на iPhone у Параметри, Bluetooth натисніть (i) біля цього Mac і «Забути цей пристрій».",
        ["Не появился: другой кабель или другой разъём. Кабель «только зарядка» не подойдёт."] = "Не з’явився: інший кабель або інший роз’єм. Кабель «лише для заряджання» не підійде.",
        ["Не проверяю: картинка не запущена."] = "Не перевіряю: зображення не запущено.",
        ["Не удалось включить управление по Bluetooth."] = "Не вдалося ввімкнути керування через Bluetooth.",
        ["Не удалось включить управление по Bluetooth: {0}"] = "Не вдалося ввімкнути керування через Bluetooth: {0}",
        ["Не удалось показать экран iPhone"] = "Не вдалося показати екран iPhone",
        ["Не удалось сохранить снимок"] = "Не вдалося зберегти знімок",
        ["Нет дополнительного текста"] = "Немає додаткового тексту",
        ["Нет картинки для снимка"] = "Немає зображення для знімка",
        ["Нужен доступ к «Камере»"] = "Потрібен доступ до «Камери»",
        ["О программе «{0}»"] = "Про програму «{0}»",
        ["Осталось подключить управление (один раз)."] = "Лишилося підключити керування (один раз).",
        ["Отключите кабель, подключите снова и разблокируйте iPhone."] = "Від’єднайте кабель, підключіть знову й розблокуйте iPhone.",
        ["Откройте Системные настройки вручную"] = "Відкрийте Системні параметри вручну",
        ["Открыть настройки"] = "Відкрити параметри",
        ["Отчёт можно вставить в сообщение. В нём нет того, что вы печатали."] = "Звіт можна вставити в повідомлення. У ньому немає того, що ви друкували.",
        ["Отчёт скопирован"] = "Звіт скопійовано",
        ["Пара не создаётся: откройте на Mac настройки Bluetooth, оставьте их открытыми и повторите."] = "Пара не створюється: відкрийте на Mac параметри Bluetooth, залиште їх відкритими й повторіть.",
        ["Перезапускается…"] = "Перезапускається…",
        ["Повторить"] = "Повторити",
        ["Погода"] = "Погода",
        ["Подключается…"] = "Підключається…",
        ["Подключите iPhone кабелем"] = "Підключіть iPhone кабелем",
        ["Подключить управление"] = "Підключити керування",
        ["Подключён."] = "Підключено.",
        ["Подключён. Экран iPhone спит."] = "Підключено. Екран iPhone спить.",
        ["Подходит, если на iPhone два языка."] = "Підходить, якщо на iPhone дві мови клавіатури.",
        ["Поиск"] = "Пошук",
        ["Показать журнал"] = "Показати журнал",
        ["Попробовать снова"] = "Спробувати знову",
        ["Почта"] = "Пошта",
        ["Появится после кабеля."] = "З’явиться після кабелю.",
        ["Проверьте кабель и разблокируйте iPhone."] = "Перевірте кабель і розблокуйте iPhone.",
        ["Проверьте, что на iPhone включены Bluetooth и AssistiveTouch."] = "Перевірте, що на iPhone увімкнено Bluetooth і AssistiveTouch.",
        ["Проверю, когда будут картинка и Bluetooth."] = "Перевірю, коли будуть зображення й Bluetooth.",
        ["Разблокируйте iPhone."] = "Розблокуйте iPhone.",
        ["Разблокируйте iPhone. Если он спросит, нажмите «Доверять»."] = "Розблокуйте iPhone. Якщо він запитає, натисніть «Довіряти».",
        ["Разблокируйте iPhone. Не помогло: отключите кабель и подключите снова."] = "Розблокуйте iPhone. Не допомогло: від’єднайте кабель і підключіть знову.",
        ["Разрешить"] = "Дозволити",
        ["Разрешён."] = "Дозволено.",
        ["Скопировать отчёт"] = "Скопіювати звіт",
        ["Скорость прокрутки"] = "Швидкість прокручування",
        ["Скрыть"] = "Сховати",
        ["Следующий язык iPhone"] = "Наступна мова iPhone",
        ["Сначала Bluetooth на Mac."] = "Спершу Bluetooth на Mac.",
        ["Снимок сохранён на рабочий стол"] = "Знімок збережено на робочий стіл",
        ["Снимок экрана iPhone"] = "Знімок екрана iPhone",
        ["Согласитесь создать пару: на iPhone и, если спросит, на Mac."] = "Погодьтеся створити пару: на iPhone і, якщо запитає, на Mac.",
        ["Сообщения"] = "Повідомлення",
        ["Так Mac называет показ экрана iPhone по кабелю. Разрешите его для «Galvinex iPhone»."] = "Так Mac називає показ екрана iPhone кабелем. Дозвольте його для «Galvinex iPhone».",
        ["Там же ниже: Устройства, затем Устройства Bluetooth. Не в обычных настройках Bluetooth."] = "Там само нижче: Пристрої, потім Пристрої Bluetooth. Не у звичайних параметрах Bluetooth.",
        ["Телефон"] = "Телефон",
        ["Третье «Домой» подряд пропущено"] = "Третє «Додому» поспіль пропущено",
        ["Узнаю после доступа к «Камере»."] = "Дізнаюся після доступу до «Камери».",
        ["Управление есть, картинки нет"] = "Керування є, зображення немає",
        ["Управление не включилось."] = "Керування не ввімкнулося.",
        ["Управление не запущено: в прошлый раз программа на нём закрылась."] = "Керування не запущено: минулого разу програма на ньому закрилася.",
        ["Управление по Bluetooth не включилось."] = "Керування через Bluetooth не ввімкнулося.",
        ["Управление подключено"] = "Керування підключено",
        ["Файлы"] = "Файли",
        ["Фото"] = "Фото",
        ["Часы"] = "Годинник",
        ["Что делать"] = "Що робити",
        ["Щелчок: нажатие. Удержание: долгое нажатие. Два пальца: прокрутка. Правая кнопка: «Домой». Esc: клавиатура снова у Mac."] = "Клацання: натискання. Утримання: довге натискання. Два пальці: прокручування. Права кнопка: «Додому». Esc: клавіатура знову в Mac.",
        ["Язык iPhone"] = "Мова iPhone",
        ["Язык iPhone переключён. Нажмите ещё раз для следующего"] = "Мову iPhone змінено. Натисніть ще раз для наступної",
        ["Язык программы · Language"] = "Мова програми · Language"
    };
}
