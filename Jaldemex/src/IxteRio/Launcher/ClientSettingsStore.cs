using System.Text;
using System.Text.Json.Nodes;
using Jaldemex;

namespace IxteRio.Launcher;

/// <summary>
/// The settings as loaded, with the files' bytes (null when absent) and the registry values, so a
/// failed write can put everything back.
/// </summary>
internal sealed record ClientSettingsSnapshot(ClientVideoSettings Settings, byte[]? Options, byte[]? Sound, NativeRegistrySnapshot Registry);

/// <summary>
/// Reads and writes the client's LauncherOption.if (Key:Value lines) and Data/Sound/Option.ini
/// (JSON volumes and mutes) together with its registry values. Options the store does not know are
/// kept as they are. running tells whether the game is open; localeReady whether a locale file of
/// the client may be used (by default, that it exists).
/// </summary>
internal sealed class ClientSettingsStore(string root, string backups, INativeClientRegistry registry, Func<bool> running, Func<string, bool>? localeReady = null)
{
    /// <summary>
    /// The client's files that English needs.
    /// </summary>
    internal static readonly string[] EnglishLocaleFiles = ["Data/Local/Eng/Text_Eng.bmd", "Data/Local/Eng/Dialog_Eng.bmd"];
    static readonly ClientVideoSettings Defaults = new(5, 1, 0, true, true);
    readonly Func<string, bool> localeReady = localeReady ?? File.Exists;
    string Options => Path.Combine(root, "LauncherOption.if");
    string Sound => Path.Combine(root, "Data", "Sound", "Option.ini");

    /// <summary>
    /// Missing files give the defaults, unless required is set.
    /// </summary>
    internal ClientSettingsSnapshot Load(bool required)
    {
        if (required && (!File.Exists(Options) || !File.Exists(Sound))) throw new FileNotFoundException("Instale o IXTERIO antes de configurar.");
        byte[]? options = File.Exists(Options) ? File.ReadAllBytes(Options) : null, sound = File.Exists(Sound) ? File.ReadAllBytes(Sound) : null;
        var lines = Lines(options);
        int Number(string key, int fallback) => lines.FirstOrDefault(l => l.Key == key) is { Key: not null } line && int.TryParse(line.Value, out var value) ? value : fallback;
        var audio = sound is null ? null : JsonNode.Parse(sound) as JsonObject;
        var settings = new ClientVideoSettings(Number("DevModeIndex", Defaults.Resolution), Number("WindowMode", Defaults.WindowMode), Number("Language", Defaults.Language),
            audio?["MasterMute"]?.GetValue<bool>() is { } mute ? !mute : Defaults.SoundOn,
            audio?["ChannelMutes"]?[0]?.GetValue<bool>() is { } music ? !music : Defaults.MusicOn);
        return new(settings, options, sound, registry.Read());
    }

    /// <summary>
    /// Refuses while the game runs, backs up both files first, and on any failure restores the
    /// snapshot's files and registry values before rethrowing.
    /// </summary>
    internal void Save(ClientSettingsSnapshot snapshot, ClientVideoSettings settings)
    {
        if (running()) throw new IOException("Feche o IXTERIO antes de alterar as configurações.");
        var language = LauncherLanguages.Supported.ElementAtOrDefault(settings.Language) ?? throw new InvalidDataException("This language is not available in the installed game.");
        if (language.Code == "Eng" && !EnglishLocaleFiles.All(f => localeReady(Path.Combine(root, f))))
            throw new InvalidDataException("This language is not available in the installed game.");
        string backup = Path.Combine(backups, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
        Directory.CreateDirectory(backup);
        if (snapshot.Options is { } oldOptions) File.WriteAllBytes(Path.Combine(backup, "LauncherOption.if"), oldOptions);
        if (snapshot.Sound is { } oldSound) File.WriteAllBytes(Path.Combine(backup, "Option.ini"), oldSound);
        var lines = Lines(snapshot.Options);
        void Set(string key, int value)
        {
            int index = lines.FindIndex(l => l.Key == key);
            if (index < 0) lines.Add((key, value.ToString())); else lines[index] = (key, value.ToString());
        }
        Set("DevModeIndex", settings.Resolution); Set("WindowMode", settings.WindowMode); Set("Language", language.Index);
        var audio = (snapshot.Sound is null ? null : JsonNode.Parse(snapshot.Sound) as JsonObject) ?? new JsonObject();
        audio["MasterMute"] = !settings.SoundOn;
        if (audio["ChannelMutes"] is not JsonArray { Count: > 0 } mutes) audio["ChannelMutes"] = mutes = new JsonArray(false, false, false);
        mutes[0] = !settings.MusicOn;
        try
        {
            Replace(Options, Encoding.Latin1.GetBytes(string.Concat(lines.Select(l => l.Key is null ? l.Value + "\r\n" : l.Key + ":" + l.Value + "\r\n"))));
            Replace(Sound, Encoding.UTF8.GetBytes(audio.ToJsonString()));
            registry.Write(settings);
        }
        catch
        {
            Restore(Options, snapshot.Options); Restore(Sound, snapshot.Sound);
            registry.Restore(snapshot.Registry);
            throw;
        }
    }

    /// <summary>
    /// Each line as key and value; a line without ':' keeps a null key and its whole text.
    /// </summary>
    static List<(string? Key, string Value)> Lines(byte[]? options) =>
        options is null ? [] : Encoding.Latin1.GetString(options).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0)
            .Select(l => l.IndexOf(':') is var at and > 0 ? ((string?)l[..at], l[(at + 1)..]) : (null, l)).ToList();

    static void Replace(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, path, true);
    }

    static void Restore(string path, byte[]? bytes)
    {
        if (bytes is null) File.Delete(path); else Replace(path, bytes);
    }
}
