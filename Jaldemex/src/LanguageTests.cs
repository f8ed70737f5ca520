/*
 * Checks the launcher language contract in process: only the exact code "Eng" is accepted,
 * ApplyWhenClosed runs its callback only in the case tested here, and preferences survive a JSON
 * round trip. The first failed check throws; otherwise the number of passed checks is returned.
 */
using System.Text.Json;

namespace Jaldemex;

internal static class LanguageTests
{
    internal static int Run()
    {
        int checks = 0;
        void True(bool value)
        {
            if (!value) throw new Exception("Launcher/game language contract failed.");
            checks++;
        }
        True(LauncherLanguages.Require("Eng").Index == 0);
        // Each of these codes must be rejected with InvalidDataException, including wrong case, a
        // path-like value and the empty string.
        foreach (var invalid in new[] { "Por", "Spn", "Kor", "eng", "../../Eng", "" })
        {
            bool rejected = false;
            try { LauncherLanguages.Require(invalid); }
            catch (InvalidDataException) { rejected = true; }
            True(rejected);
        }
        int calls = 0;
        // The callback counter is shared across the three calls, so calls == 1 at the end also
        // proves the first two calls never invoked it.
        True(!LauncherLanguages.ApplyWhenClosed(true, true, () => calls++) && calls == 0);
        True(!LauncherLanguages.ApplyWhenClosed(false, false, () => calls++) && calls == 0);
        True(LauncherLanguages.ApplyWhenClosed(true, false, () => calls++) && calls == 1);

        var saved = new HubPreferences
        {
            LauncherLanguage = "en",
            IxteRioVideo = new(11, 1, 0, true, false),
        };
        // The round trip uses HubFiles.Json for both directions, so it tests the options used when
        // preferences are actually saved.
        var roundTrip = JsonSerializer.Deserialize<HubPreferences>(
            JsonSerializer.Serialize(saved, HubFiles.Json), HubFiles.Json)!;
        True(roundTrip.LauncherLanguage == "en" && roundTrip.IxteRioVideo == saved.IxteRioVideo);

        // Interface labels and stored game-language codes are intentionally separate.
        True(LauncherLanguages.Supported.All(x => x.Code == "Eng" && x.UiCode == "en" && x.Country == "US"));
        // With every check passing, this returns 12: one for "Eng", six rejections, three
        // ApplyWhenClosed cases, the round trip and the Supported list.
        return checks;
    }
}
