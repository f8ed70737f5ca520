/*
 * Lists the accepted game languages (one English entry), resolves a code to its entry, and runs a
 * change only while the game is installed and not running.
 */
namespace Jaldemex;

internal sealed record LauncherGameLanguage(int Index, string Code, string Name, string Country, string UiCode);

internal static class LauncherLanguages
{
    internal static readonly LauncherGameLanguage[] Supported =
    [
        new(0, "Eng", "English", "US", "en")
    ];

    internal static LauncherGameLanguage Require(string code)
    {
        return Supported.SingleOrDefault(x => x.Code.Equals(code, StringComparison.Ordinal))
            ?? throw new InvalidDataException("This language is not available in the installed game.");
    }

    /// <summary>
    /// Returns false without calling apply when the game is not installed or is running.
    /// </summary>
    internal static bool ApplyWhenClosed(bool installed, bool running, Action apply)
    {
        if (!installed || running) return false;
        apply();
        return true;
    }
}
