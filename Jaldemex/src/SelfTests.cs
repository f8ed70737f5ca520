/*
 * Runs the launcher's built-in self-test suite in a throwaway temp folder and returns 0 when every
 * check passes or 1 on the first failure. Sub-suites return their own check counts, which are
 * summed with the local Check assertions into one static counter. Check throws on failure, which
 * jumps to the catch block. When JALDEMEX_TEST_REPORT is set, a JSON report is written there with
 * the result, the count and either the versions or the exception text. RegistryStub stands in for
 * the native registry, so the IXTERIO settings store runs without touching real values.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using IxteRio.Launcher;
using Titan.Launcher;

namespace Jaldemex;

internal static class SelfTests {
    /// <summary>
    /// Static and never reset inside Run, so a second Run in the same process keeps adding to it.
    /// </summary>
    private static int count;
    /// <summary>
    /// A failed check throws rather than returning, so the rest of the run is skipped and the catch
    /// block writes the failure report.
    /// </summary>
    private static void Check(bool ok, string name) { if (!ok) { throw new Exception("Teste falhou: " + name); } count++; }
    internal static int Run() {
        // When null, no report is written and the delta result is not copied.
        string? reportPath = Environment.GetEnvironmentVariable("JALDEMEX_TEST_REPORT");
        // The "N" GUID format gives 32 hex digits with no dashes, which makes the folder unique
        // per run; the finally block relies on the "JaldemexTests-" prefix.
        string root = Path.Combine(Path.GetTempPath(), "JaldemexTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try {
            count += LanguageTests.Run(); count += LauncherUiOnlyTests.Contract();
            count += GameInstancesTests.Run();
            // The launcher version must equal the assembly version cut to three components
            // (major.minor.build).
            Check(LauncherEdition.Version == typeof(LauncherEdition).Assembly.GetName().Version!.ToString(3), "Launcher version comes from its own assembly");
            count += PortableBundleTests.Run(Path.Combine(root, "portable-bundle"));
            string updateRoot = Path.Combine(root, "launcher-update-tests");
            Directory.CreateDirectory(updateRoot); count += LauncherUpdateTests.Run(updateRoot).GetAwaiter().GetResult();
            count += LauncherDeltaTests.Run(Path.Combine(root, "delta")).GetAwaiter().GetResult();
            // Relies on the delta suite having written delta-result.json under its folder; the
            // copy is placed beside the report with a ".delta.json" suffix and overwrites any
            // earlier file.
            if (reportPath != null) File.Copy(Path.Combine(root, "delta/delta-result.json"), reportPath + ".delta.json", true);
            // O tamanho mínimo nunca ultrapassa a área útil de monitores reduzidos.
            Rectangle[] monitors = [new(0, 0, 1366, 728), new(0, 0, 1280, 680), new(0, 0, 1024, 560), new(-1920, 0, 1920, 1040)];
            foreach (Rectangle area in monitors) {
                // A 2040x1275 window placed far off-screen at (-3000, -100) must be moved and
                // shrunk into each area, including one at a negative X left of the primary;
                // Contains requires the whole rectangle to fit.
                Rectangle bounds = HubWindow.ConstrainLibraryBounds(new Rectangle(-3000, -100, 2040, 1275), area);
                Check(area.Contains(bounds) && bounds.Width > 0 && bounds.Height > 0, "Janela contida na área útil do monitor");
            }
            // Commands must route to the real destinations of each game.
            Check(HubWindow.AllowedPokemon("https://monsters.example/"), "Pokemerald permitido");
            (string key, string kind, string url)[] gameLinks = [
                ("ixterio", "register", "https://portal.example/registration/"),
                ("titan", "register", "https://portal.example/mobile/?auth=register"),
                ("pokemon", "register", "https://monsters.example/"),
                ("ixterio", "shop", "https://portal.example/donate/"),
                ("titan", "shop", "https://portal.example/mobile/donate/"),
                ("pokemon", "shop", "https://monsters.example/"),
            ];
            // Each game and button kind must map to exactly this URL; Pokemon uses the same
            // address for registration and the shop.
            foreach ((string key, string kind, string url) in gameLinks)
                Check(GameLinks.For(key, kind) == url, "Destino do botão: " + key + " " + kind);
            string[] links = [
                "http://monsters.example/", "https://monsters.example.evil.test/", "https://user@monsters.example/",
                "file:///c:/secret", "https://monsters.example:8443/",
            ];
            // Each link differs from the allowed one in a single way: plain http, a lookalike host
            // with an extra suffix, user info, the file scheme, or a non-default port.
            foreach (string link in links) Check(!HubWindow.AllowedPokemon(link), "Navegação restrita");
            Check(InstallationUseGuard.BlocksUpdate(root, new(false, Path.Combine(root, "Main.exe"), false)), "Jogo correto bloqueia atualização");
            // A sibling folder whose path starts with root as a string must not match, so a bare
            // prefix test would fail here.
            Check(!InstallationUseGuard.BlocksUpdate(root, new(false, Path.Combine(root + "-other", "Main.exe"), false)), "Outro MU não bloqueia");
            Check(InstallationUseGuard.BlocksUpdate(root, new(false, null, true)), "Processo sem identidade preservado");
            foreach (string unsafeEntry in new[] { "IXTERIO HARD/../escape.exe", "IXTERIO HARD/C:/escape.exe", "other/main.exe" }) {
                // Any exception counts as rejection; the entries cover a ".." escape, a
                // drive-qualified path and a name outside the "IXTERIO HARD/" prefix.
                bool rejected = false; try { Installer.ValidateEntry(unsafeEntry, "IXTERIO HARD/"); } catch { rejected = true; }
                Check(rejected, "ZIP inseguro rejeitado");
            }
            // A atualização preserva outras chaves do cliente.
            byte[] original = Encoding.Latin1.GetBytes("[Options]\r\nUnknown=keep\r\nMusicVolume=4\r\n[Language]\r\nSelected=POR\r\n");
            GamePreferences pref = new(1920, 1080, 2, "ENG", 2, 3, 8, 6, true, true, true, true);
            // Latin1 maps bytes one-to-one, so the text round trip does not alter the file's other
            // content.
            string settings = Encoding.Latin1.GetString(GameSettings.Configure(original, pref));
            // MusicVolume must change from 4 to 8 and Selected from POR to ENG, while
            // Unknown=keep, which GamePreferences does not model, must survive.
            Check(settings.Contains("Unknown=keep") && settings.Contains("MusicVolume=8") && settings.Contains("Selected=ENG") && settings.Contains("FpsLimit=2"), "Configuração TITAN preserva outras chaves");
            // IXTERIO settings keep unknown options and store video and audio.
            string ixteRio = Path.Combine(root, "IxteRio");
            // The Sound folder must exist before Option.ini can be written into it.
            Directory.CreateDirectory(Path.Combine(ixteRio, "Data", "Sound"));
            File.WriteAllText(Path.Combine(ixteRio, "LauncherOption.if"), "DevModeIndex:5\r\nWindowMode:1\r\nLanguage:0\r\nPreserve:42\r\n");
            File.WriteAllText(Path.Combine(ixteRio, "Data", "Sound", "Option.ini"), "{\"MasterMute\":false,\"MasterVolume\":1,\"ChannelMutes\":[false,false,false],\"ChannelVolumes\":[1,1,1]}");
            // Every path in EnglishLocaleFiles is created with its parent folders so the store
            // finds each of them present.
            foreach (string locale in ClientSettingsStore.EnglishLocaleFiles) {
                string path = Path.Combine(ixteRio, locale);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, "fixture");
            }
            // The last two arguments are a delegate that always returns false and a predicate that
            // accepts every input.
            ClientSettingsStore store = new(ixteRio, Path.Combine(root, "Backup"), new RegistryStub(), () => false, _ => true);
            ClientSettingsSnapshot oldSettings = store.Load(false);
            store.Save(oldSettings, new ClientVideoSettings(11, 0, 0, false, true));
            Check(File.ReadAllText(Path.Combine(ixteRio, "LauncherOption.if")).Contains("Preserve:42"), "Opções IXTERIO preservadas");
            // Load is called again for each property, so both values come from fresh reads after
            // Save.
            Check(store.Load(false).Settings.Resolution == 11 && store.Load(false).Settings.SoundOn == false, "Vídeo e áudio IXTERIO gravados");
            // IxteRioVideo is never assigned, so the check relies on its default Resolution of 5
            // surviving the JSON round trip.
            HubPreferences preferences = JsonSerializer.Deserialize<HubPreferences>(JsonSerializer.Serialize(new HubPreferences { IxteRioRoot = ixteRio, TitanRoot = Path.Combine(root, "IxteRioTitan"), PokemonWidth = 1600, PokemonHeight = 900 }, HubFiles.Json), HubFiles.Json)!;
            // The roots and the Pokemon size must survive the round trip unchanged, alongside the
            // default IXTERIO resolution.
            Check(preferences.PokemonWidth == 1600 && preferences.IxteRioRoot == ixteRio && preferences.IxteRioVideo.Resolution == 5, "Preferências independentes");
            using (RSA key = RSA.Create()) {
                key.ImportFromPem(HubFiles.Resource("ixterio.pem"));
                Check(key.KeySize >= 2048, "Chave IXTERIO incorporada");
                // Importing into the same RSA object replaces the first key, so each check sees
                // only the key just loaded.
                key.ImportFromPem(HubFiles.Resource("titan.pem"));
                Check(key.KeySize >= 2048, "Chave TITAN incorporada");
                // Backslashes are turned into forward slashes so lookups match however the build
                // named the resources.
                HashSet<string> resources = typeof(SelfTests).Assembly.GetManifestResourceNames().Select(x => x.Replace('\\', '/')).ToHashSet();
                foreach (string required in new[] { "ui/index.html", "ui/app.js", "ui/style.css", "ui/cinematic.js", "ui/editorial.css", "ui/responsive.css" })
                    Check(resources.Contains(required), "Recurso incorporado: " + required);
                Dictionary<string, string[]> scenes = new() {
                    ["ixterio"] = ["legend-world", "legend-classes", "legend-setup"],
                    ["titan"] = ["titan-world", "titan-prepare", "titan-install"],
                    ["pokemon"] = ["pokemon-adventure", "pokemon-world", "pokemon-companions"]
                };
                foreach (string game in LauncherEdition.Games) {
                    // The Pokemon hero image is named pokemerald; a game in Games without an entry
                    // in scenes throws KeyNotFoundException and fails the run.
                    Check(resources.Contains("ui/assets/" + (game == "pokemon" ? "pokemerald" : game) + "-hero.png"), "Cenário da edição: " + game);
                    foreach (string file in scenes[game]) Check(resources.Contains("ui/assets/news/" + file + ".webp"), "Arte incorporada: " + file);
                }
                // Um launcher de edição nunca pode executar comando de outra edição.
                foreach (string game in new[] { "ixterio", "titan", "pokemon" }.Except(LauncherEdition.Games)) {
                    Check(!LauncherEdition.Allows(game), "Comandos do outro launcher bloqueados: " + game);
                    Check(!resources.Contains("ui/assets/" + (game == "pokemon" ? "pokemerald" : game) + "-hero.png"), "Cenário do outro launcher ausente: " + game);
                    Check(LauncherEdition.Normalize(new HubPreferences { Selected = game }).Selected == LauncherEdition.DefaultGame, "Seleção antiga normalizada: " + game);
                }
            }
            if (reportPath != null) {
                // Written only after every check has passed; the three live and server flags are
                // fixed false values.
                File.WriteAllText(reportPath, JsonSerializer.Serialize(new { passed = true, checks = count, launcherVersion = LauncherEdition.Version, assemblyVersion = typeof(LauncherEdition).Assembly.GetName().Version!.ToString(3), liveGameStarted = false, liveSettingsModified = false, serverModified = false }, HubFiles.Json));
            }
            return 0;
        } catch (Exception e) {
            if (reportPath != null) {
                // The count here includes only checks completed before the failure, since a
                // sub-suite's total is added only when that suite returns.
                File.WriteAllText(reportPath, JsonSerializer.Serialize(new { passed = false, checks = count, error = e.ToString() }, HubFiles.Json));
            }
            return 1;
        } finally {
            string fullRoot = Path.GetFullPath(root);
            // The folder is deleted recursively only if its name still has the prefix and it lies
            // under the temp path, compared case-insensitively.
            if (Path.GetFileName(fullRoot).StartsWith("JaldemexTests-", StringComparison.Ordinal)
                && fullRoot.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)) Directory.Delete(fullRoot, true);
        }
    }
    /// <summary>
    /// An in-memory registry that starts with three absent values; Write stores the resolution and
    /// window mode as DWords plus a fixed "Eng" string, and Restore replaces the whole snapshot.
    /// </summary>
    private sealed class RegistryStub : INativeClientRegistry {
        private NativeRegistrySnapshot current = new(new(false, RegistryValueKind.None, null), new(false, RegistryValueKind.None, null), new(false, RegistryValueKind.None, null));
        public NativeRegistrySnapshot Read() => current;
        public void Write(ClientVideoSettings s) => current = new(new(true, RegistryValueKind.DWord, s.Resolution), new(true, RegistryValueKind.DWord, s.WindowMode), new(true, RegistryValueKind.String, "Eng"));
        public void Restore(NativeRegistrySnapshot s) => current = s;
    }
}
