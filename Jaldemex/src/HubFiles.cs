/*
 * Keeps the hub's preferences as camelCase JSON under a profile folder, next to a log file and an
 * extracted copy of the embedded interface. Base picks that folder and the other paths derive from
 * it, so test mode or the edition moves them together. Load tries a portable bundle, then the
 * profile file, then a legacy file it migrates. Failing those, it builds defaults seeded from an
 * existing IXTERIO install and the current game settings. Save writes through a temporary file.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using IxteRio.Launcher;
using Titan.Launcher;

namespace Jaldemex;

/// <summary>
/// These initial values apply whenever a property is missing from the JSON or no file exists.
/// </summary>
internal sealed class HubPreferences
{
    public string Selected { get; set; } = LauncherEdition.DefaultGame;
    public bool DiscordPresenceEnabled { get; set; } = true;
    public bool ReducedMotion { get; set; }
    public bool PokemonMuted { get; set; }
    public bool PokemonFullscreen { get; set; }
    public int PokemonWidth { get; set; } = 1280;
    public int PokemonHeight { get; set; } = 720;
    public bool IxteRioConfigured { get; set; }
    public bool TitanConfigured { get; set; }
    public string LauncherLanguage { get; set; } = "en";
    public string IxteRioRoot { get; set; } = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "JaldemexGames", "Games", "IxteRio");
    public string TitanRoot { get; set; } = Installer.DefaultRoot;
    public ClientVideoSettings IxteRioVideo { get; set; } = new(5, 1, 0, true, true);
    public GamePreferences TitanVideo { get; set; } = new(width: 1280, height: 720, language: "POR",
        powerLink: 0, volume: 2, timer: 4, extraWidth: 5);
}
internal static class HubFiles
{
    internal static string LegacyBase => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldemexGames");
    /// <summary>
    /// The test profile variable is used only when it is set and Program.TestMode is on; with an
    /// empty ProfileDirectory, Path.Combine returns LegacyBase itself.
    /// </summary>
    internal static string Base => Environment.GetEnvironmentVariable("JALDEMEX_TEST_PROFILE") is { } test && Program.TestMode
        ? Path.GetFullPath(test) : Path.Combine(LegacyBase, LauncherEdition.ProfileDirectory);
    internal static string Prefs { get => PortableBundle.Current?.Preferences ?? Path.Combine(Base, "preferences.json"); }
    internal static string Resource(string suffix)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Single throws when no resource name, or more than one, ends with the suffix, so suffixes
        // must be unique.
        string resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith(suffix, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    /// <summary>
    /// Names are written in camelCase but read in any casing.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true
    };
    internal static HubPreferences Load()
    {
        if (PortableBundle.Current is { } bundle) return PortableBundle.Preferences(bundle);
        Directory.CreateDirectory(Base);
        // A file holding JSON null deserializes to null and falls back to defaults before
        // normalizing.
        if (File.Exists(Prefs))
            return LauncherEdition.Normalize(JsonSerializer.Deserialize<HubPreferences>(File.ReadAllText(Prefs), Json)
                ?? new());
        string legacy = Path.Combine(LegacyBase, "preferences.json");
        // The length test matters because an empty ProfileDirectory makes Base equal LegacyBase,
        // so this file would be Prefs itself; the migrated copy is saved so later loads take the
        // branch above.
        if (!Program.TestMode && LauncherEdition.ProfileDirectory.Length > 0 && File.Exists(legacy))
        {
            var old = JsonSerializer.Deserialize<HubPreferences>(File.ReadAllText(legacy), Json) ?? new();
            LauncherEdition.Normalize(old); Save(old); return old;
        }
        var created = new HubPreferences();
        // Editions without ixterio return plain defaults, which also skips the Titan probe.
        if (!LauncherEdition.Allows("ixterio")) return created;
        // Each probe has its own catch, so a failure is logged and keeps that default without
        // stopping the rest; the resulting defaults are returned without being saved.
        try
        {
            string ixteRio = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "IXTERIO", "launcher-preferences.json");
            if (File.Exists(ixteRio))
            {
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(ixteRio));
                // The stored root is adopted only if it contains .ixterio-updater/state.json.
                if (document.RootElement.TryGetProperty("InstallationRoot", out var root)
                    && root.GetString() is { } selected
                    && File.Exists(Path.Combine(selected, ".ixterio-updater", "state.json")))
                    created.IxteRioRoot = selected;
            }
        }
        catch (Exception exception) { Log(exception); }
        try
        {
            created.TitanVideo = GameSettings.Read(created.TitanRoot, new());
        }
        catch (Exception exception) { Log(exception); }
        try
        {
            // Runs after the root probe, so it reads from the adopted root when one was found.
            created.IxteRioVideo = new ClientSettingsStore(created.IxteRioRoot,
                Path.Combine(Base, "SettingsBackups"), new NativeClientRegistry(), () => false).Load(false).Settings;
        }
        catch (Exception exception) { Log(exception); }
        return created;
    }
    internal static void Save(HubPreferences p)
    {
        // Writing a .tmp file and then moving it over Prefs leaves the existing file intact if
        // serialization or the write fails.
        Directory.CreateDirectory(Base); var temp = Prefs + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(p, Json)); File.Move(temp, Prefs, true);
    }
    internal static void Log(Exception e)
    {
        // Any logging failure is swallowed, so Log never throws back into the catch block that
        // called it.
        try { Directory.CreateDirectory(Base); File.AppendAllText(Path.Combine(Base, "launcher.log"), DateTimeOffset.Now + " " + e + Environment.NewLine); }
        catch { }
    }
    internal static string ExtractUi()
    {
        var assembly = Assembly.GetExecutingAssembly();
        string root = Path.Combine(Base, "Interface", LauncherEdition.Version);
        Directory.CreateDirectory(root);
        foreach (string resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith("ui/", StringComparison.Ordinal)))
        {
            string relative = resource[3..].Replace('\\', '/');
            string destination = Path.GetFullPath(Path.Combine(root, relative));
            // A name such as ui/../x resolves outside root and throws; valid names are rewritten
            // on every call because File.Create overwrites.
            if (!destination.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Recurso inválido.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using var input = assembly.GetManifestResourceStream(resource)!;
            using var output = File.Create(destination);
            input.CopyTo(output);
        }
        return root;
    }
}
