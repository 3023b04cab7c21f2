/*
 * Provides every user-facing text as a static property or method that picks between a German and
 * an English literal each time it is read. IsGerman reads the Language of the shared AppSettings
 * on every call, so the first text read loads the settings, and a change of language shows the
 * next time a text is read. With Language.Automatic the choice follows the current UI culture, and
 * only the two-letter code "de" selects German. Texts that take parameters format them into both
 * versions, and step and register numbers are padded to two digits.
 */
namespace ValbeVio;

using System.Globalization;

/// <summary>
/// All of the application's user-facing texts, in German and English, chosen by
/// <see cref="AppSettings.Language"/> — either per the system language or
/// always in the chosen one.
/// </summary>
public static class Strings
{
    /// <summary>The language menu, in both languages.</summary>
    public const string LanguageMenu = "Sprache / Language";

    /// <summary>Whether the German texts are chosen.</summary>
    public static bool IsGerman => AppSettings.Shared.Language switch
    {
        Language.German => true,
        Language.English => false,
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de",
    };

    /// <summary>
    /// The choice is made again on every call, so no text is cached; both arguments are evaluated
    /// before the choice, so an interpolated text formats its German and its English version each
    /// time.
    /// </summary>
    private static string L(string german, string english) => IsGerman ? german : english;

    /// <summary>The model menu.</summary>
    public static string Model => L("Modell", "Model");

    /// <summary>The program menu.</summary>
    public static string Programs => L("Programme", "Programs");

    /// <summary>Menu entries.</summary>
    public static string LoadApplication => L("Application laden", "Load application");
    public static string LoadProgram => L("Programm laden", "Load program");
    public static string SaveProgram => L("Programm speichern", "Save program");
    public static string NoSavedPrograms => L("Keine Programme gespeichert", "No saved programs");
    /// <summary>
    /// The ellipsis is the single character "…", not three dots, in both languages.
    /// </summary>
    public static string New => L("Neu …", "New …");
    public static string ShowFolder =>
        L("Programmordner im Explorer zeigen", "Show program folder in Explorer");
    /// <summary>The size menu.</summary>
    public static string Size => L("Größe", "Size");
    public static string Settings => L("Einstellungen", "Settings");
    public static string Quit => L("Beenden", "Quit");
    /// <summary>
    /// The German name of the Control key, as it is printed on German keyboards.
    /// </summary>
    public static string Ctrl => L("Strg", "Ctrl");
    public static string DisplayMenu => L("Anzeige", "Display");
    /// <summary>
    /// Only DisplayStyle.Original has its own name, the same word in both languages; any other
    /// style, including the default Large, falls to the discard case and reads as "Large digits".
    /// </summary>
    public static string NameOf(DisplayStyle style) => style switch
    {
        DisplayStyle.Original => L("Original", "Original"),
        _ => L("Große Zahlen", "Large digits"),
    };
    public static string KeyHelp => L("Tastenhilfe (Strg)", "Key help (Ctrl)");
    /// <summary>
    /// This text is the same in both languages and puts a space before the sign, e.g. 70 gives "70
    /// %".
    /// </summary>
    public static string NameOfSize(int percent) => $"{percent} %";

    /// <summary>The display names of the languages.</summary>
    public static string NameOf(Language language) => language switch
    {
        Language.Automatic => L("Automatisch (Systemsprache)", "Automatic (system language)"),
        Language.German => "Deutsch",
        _ => "English",
    };

    public static string MemoryEmpty => L("Der Programmspeicher ist leer.", "Program memory is empty.");
    public static string NothingToSave =>
        L("Es gibt nichts zu speichern.", "There is nothing to save.");
    /// <summary>
    /// German uses „…“ and English “…” around the name; the number is not padded, e.g. 3 and "ABC"
    /// give "Delete program 3 “ABC”?".
    /// </summary>
    public static string DeleteQuestion(int number, string name) =>
        L($"Programm {number} „{name}“ löschen?", $"Delete program {number} “{name}”?");
    /// <summary>
    /// This text is shown together with the DeleteQuestion prompt when the program memory is empty,
    /// in place of the MemoryEmpty text alone.
    /// </summary>
    public static string DeleteInfo => L(
        "Der Programmspeicher ist leer. Das Programm wird aus der Liste entfernt, die folgenden Programme rücken nach.",
        "Program memory is empty. The program will be removed from the list, the following programs move up.");
    public static string Delete => L("Löschen", "Delete");
    public static string OverwriteTitle(int number, string name) =>
        L($"Programm {number} „{name}“ überschreiben", $"Overwrite program {number} “{name}”");
    public static string SaveNewTitle => L("Neues Programm speichern", "Save new program");
    /// <summary>
    /// This text only states the rule; the limit is passed in by the caller, e.g. 8 gives "Name: up
    /// to 8 characters, letters and digits only.".
    /// </summary>
    public static string NameInfo(int maxLength) => L(
        $"Name: höchstens {maxLength} Zeichen, nur Buchstaben und Ziffern.",
        $"Name: up to {maxLength} characters, letters and digits only.");
    public static string Save => L("Speichern", "Save");
    public static string Cancel => L("Abbrechen", "Cancel");
    public static string SaveFailed => L("Speichern fehlgeschlagen", "Saving failed");
    /// <summary>
    /// The file is inserted exactly as the caller passes it, whether a bare name or a full path.
    /// </summary>
    public static string FileNotRead(string file) =>
        L($"Die Datei {file} konnte nicht gelesen werden.", $"The file {file} could not be read.");

    /// <summary>The ROM file is missing.</summary>
    public static string RomMissing(string file) =>
        L($"Die ROM-Datei {file} fehlt im Ordner „Resources“.",
          $"The ROM file {file} is missing in the “Resources” folder.");

    /// <summary>Messages of the program loader.</summary>
    public static string StepExpected(int expected, int found) =>
        L($"Schritt {expected:00} erwartet, {found:00} gefunden",
          $"step {expected:00} expected, found {found:00}");
    /// <summary>
    /// The "00" format pads the step to two digits, e.g. step 7 and "XYZ" give "step 07: unknown
    /// “XYZ”"; a step of 100 or more keeps all its digits.
    /// </summary>
    public static string UnknownMnemonic(int step, string mnemonic) =>
        L($"Schritt {step:00}: unbekannt „{mnemonic}“", $"step {step:00}: unknown “{mnemonic}”");
    public static string UnknownKeyCode(int step, string keys) =>
        L($"Schritt {step:00}: Tastencode „{keys}“ unbekannt",
          $"step {step:00}: unknown key code “{keys}”");
    /// <summary>
    /// Unlike the step messages, the count is not padded.
    /// </summary>
    public static string TooManySteps(int maxSteps) =>
        L($"mehr als {maxSteps} Schritte", $"more than {maxSteps} steps");

    /// <summary>The other panel buttons.</summary>
    public static string ToggleDecimal => L("Dezimalpunkt ↔ Dezimalkomma (ON + .)",
                                          "Decimal point ↔ decimal comma (ON + .)");
    /// <summary>
    /// The parentheses name the key combination on the calculator that starts the same function.
    /// </summary>
    public static string SelfTest => L("Selbsttest (ON + ×)", "Self test (ON + ×)");
    public static string ClearMemory => L("Dauerspeicher löschen (ON + −) …",
                                         "Clear continuous memory (ON + −) …");
    /// <summary>
    /// The model name is inserted as given; the German text puts it after the genitive article
    /// "des".
    /// </summary>
    public static string ClearMemoryQuestion(string model) =>
        L($"Dauerspeicher des {model} löschen?", $"Clear the continuous memory of the {model}?");
    public static string ClearMemoryInfo => L(
        "Alle Register, Programme und Einstellungen des Rechners gehen verloren. Der Rechner meldet danach „Pr Error“.",
        "All registers, programs and settings of the calculator are lost. The calculator then shows “Pr Error”.");

    /// <summary>Saved programs together with data registers.</summary>
    public static string MemoryAndRegistersEmpty =>
        L("Programmspeicher und Datenregister sind leer.",
          "Program memory and data registers are empty.");
    /// <summary>
    /// This is the variant of DeleteInfo for entries saved together with data registers, used when
    /// both the program memory and the registers are empty.
    /// </summary>
    public static string DeleteInfoRegisters => L(
        "Programmspeicher und Datenregister sind leer. Das Programm wird aus der Liste entfernt, die folgenden Programme rücken nach.",
        "Program memory and data registers are empty. The program will be removed from the list, the following programs move up.");
    /// <summary>
    /// The whole line is quoted as it was read, so leading or trailing spaces in it stay visible
    /// between the quotes.
    /// </summary>
    public static string BadRegisterLine(string line) =>
        L($"falsche Zeile „{line}“", $"bad line “{line}”");

    public static string SyncClock =>
        L("Uhrzeit und Datum vom PC übernehmen", "Set time and date from PC");
    public static string ResetWatch => L("Zurücksetzen (neue Batterie) …",
                                        "Reset (new battery) …");
    public static string ResetWatchQuestion => L("HP-01 zurücksetzen?", "Reset the HP-01?");
    /// <summary>
    /// The text only announces the start time and date of a reset; it does not set them.
    /// </summary>
    public static string ResetWatchInfo => L(
        "Alle Register, Alarm und Stoppuhr werden gelöscht. Die Uhr beginnt mit 12:00:00 AM am 01-01-00.",
        "All registers, alarm and stopwatch are cleared. The watch starts at 12:00:00 AM on 01-01-00.");

    /// <summary>Menu entries per model.</summary>
    public static string Microcode => L("Mikrocode", "Microcode");
    /// <summary>
    /// The same word serves both languages, but it still goes through L for uniformity.
    /// </summary>
    public static string LedsMenu => L("LEDs", "LEDs");
    public static string LedsAlwaysOn => L("LEDs immer an", "LEDs always on");
    public static string BatterySave => L("Stromsparmodus", "Battery save mode");
    public static string Hp35Early => L("HP-35: frühe Version", "HP-35: early version");
    public static string Hp35Late => L("HP-35: späte Version", "HP-35: late version");
    public static string ShowStepNumber => L("Programmschritt anzeigen", "Show program step");
    public static string Housing => L("Gehäuse", "Housing");
    public static string HousingFullnut => L("Fullnut (eckiges Fenster)", "Fullnut (square window)");
    public static string HousingHalfnut => L("Halfnut (runde Ecken)", "Halfnut (rounded window)");
    public static string Sound => L("Ton (BEEP, TONE, Alarm)", "Sound (BEEP, TONE, alarm)");
    /// <summary>
    /// The Pioneer entries keep the English terms Reset and Memory Clear in German too; only the
    /// memory clear entry adds a German explanation in parentheses.
    /// </summary>
    public static string PioneerReset => L("Reset", "Reset");
    public static string PioneerMemoryClear =>
        L("Memory Clear (Speicher löschen)", "Memory Clear");
    public static string PioneerSelfTest => L("Selbsttest", "Self Test");
    public static string DecimalComma => L("Dezimalkomma", "Decimal comma");
    public static string TearOffPaper => L("Papier abreißen", "Tear off paper");
    public static string ShowPrinterLog =>
        L("Druckprotokoll im Explorer zeigen", "Show printer log in Explorer");

    /// <summary>Saved data.</summary>
    public static string LoadData => L("Daten laden", "Load data");
    public static string SaveData => L("Daten speichern", "Save data");
    public static string NoSavedData => L("Keine Daten gespeichert", "No saved data");
    public static string RegistersEmpty =>
        L("Alle Datenregister sind 0.", "All data registers are 0.");
    /// <summary>
    /// Follows the same quoting and numbering as DeleteQuestion, e.g. 2 and "ABC" give "Delete data
    /// 2 “ABC”?".
    /// </summary>
    public static string DeleteDataQuestion(int number, string name) =>
        L($"Daten {number} „{name}“ löschen?", $"Delete data {number} “{name}”?");
    /// <summary>
    /// Shown with DeleteDataQuestion when every data register is 0, so the saved entry is removed
    /// instead of stored.
    /// </summary>
    public static string DeleteDataInfo => L(
        "Alle Datenregister sind 0. Die Daten werden aus der Liste entfernt, die folgenden rücken nach.",
        "All data registers are 0. The data will be removed from the list, the following entries move up.");
    public static string OverwriteDataTitle(int number, string name) =>
        L($"Daten {number} „{name}“ überschreiben", $"Overwrite data {number} “{name}”");
    public static string SaveNewDataTitle => L("Neue Daten speichern", "Save new data");
    /// <summary>
    /// The register number is padded to two digits, e.g. register 5 and "abc" give "register 05:
    /// invalid number “abc”".
    /// </summary>
    public static string InvalidNumber(int register, string text) =>
        L($"Register {register:00}: keine gültige Zahl „{text}“",
          $"register {register:00}: invalid number “{text}”");
    /// <summary>
    /// Built by concatenation rather than interpolation and without quotes, so the text follows
    /// directly, e.g. "R9" gives "unknown register R9".
    /// </summary>
    public static string UnknownRegister(string text) =>
        L("unbekanntes Register " + text, "unknown register " + text);
}
