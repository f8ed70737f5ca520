/*
 * Lists the four interface languages the launcher offers and stores a chosen code in preferences
 * only after checking it against that list.
 */
namespace Jaldemex;

internal sealed record LauncherUiLanguage(string Code, string Name, string Country);

internal static class LauncherUiLanguages
{
    internal static readonly LauncherUiLanguage[] Supported =
    [
        new("en", "English", "US"),
        new("pt-BR", "Português (Brasil)", "BR"),
        new("es-ES", "Español (España)", "ES"),
        new("ru-RU", "Русский", "RU")
    ];

    internal static void Select(HubPreferences prefs, string code)
    {
        // The comparison is exact and case-sensitive, so "pt-br" is rejected and prefs stay
        // unchanged.
        if (!Supported.Any(x => x.Code == code)) throw new InvalidDataException("Invalid launcher language.");
        prefs.LauncherLanguage = code;
    }
}
