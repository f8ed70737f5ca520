/*
 * Holds the fixed identity values for this launcher edition and clamps saved preferences to what
 * it supports. Normalize changes the given preferences in place, resetting an unlisted game to
 * DefaultGame and an unsupported language to "en", and returns the same instance.
 */
namespace Jaldemex;

internal static class LauncherEdition
{
    internal static string Name => "NEW GAMES · MU";
    internal static string ProcessName => "NEW GAMES MU";
    internal static string Id => "GARLEVAN.Mu";
    internal static string ProfileDirectory => "MuLauncher";
    internal static string DefaultGame => "ixterio";
    /// <summary>
    /// Takes the major, minor and build parts of the assembly version.
    /// </summary>
    internal static string Version => typeof(LauncherEdition).Assembly.GetName().Version!.ToString(3);
    internal static string[] Games => ["ixterio", "titan"];

    /// <summary>
    /// The ordinal comparison means case must match exactly.
    /// </summary>
    internal static bool Allows(string game) => Games.Contains(game, StringComparer.Ordinal);

    internal static HubPreferences Normalize(HubPreferences prefs)
    {
        if (!Allows(prefs.Selected)) prefs.Selected = DefaultGame;
        if (!LauncherUiLanguages.Supported.Any(x => x.Code == prefs.LauncherLanguage)) prefs.LauncherLanguage = "en";
        return prefs;
    }
}
