/*
 * Lists the three exact, case-sensitive paths that a manifest may mark with the "preferences"
 * kind.
 */
namespace IxteRio.Updater;

internal static class Preferences {
    internal static bool Allowed(string path) => path is "Data/Sound/Option.ini" or "LauncherOption.if" or "LauncherPrefs.json";
    internal static bool Is(ReleaseFile file) => file.Kind == "preferences" && Allowed(file.Path);
}
