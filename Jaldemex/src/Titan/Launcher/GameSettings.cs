/*
 * Maps the hub's TITAN preferences to and from the client's Settings.ini. Values lists every key
 * the hub owns, with its section and text form. Configure rewrites those keys in the raw file
 * bytes, and Read parses them back, falling back to given defaults. Section and key names compare
 * case-insensitively. Latin-1 maps each byte to one character, so non-ASCII bytes survive a round
 * trip.
 */
using System.Text;

namespace Titan.Launcher;

/// <summary>
/// The TITAN client's choices as the hub keeps them.
/// </summary>
internal sealed record GamePreferences
{
    /// <summary>
    /// Read passes its values positionally in this parameter order, so reordering the parameters
    /// would shift values between properties.
    /// </summary>
    public GamePreferences(int width = 1280, int height = 720, int fpsLimit = 0, string language = "POR", int powerLink = 0, int timer = 4,
        int volume = 2, int extraWidth = 5, bool windowed = true, bool sound = true, bool music = true, bool shadows = true)
    {
        Width = width; Height = height; FpsLimit = fpsLimit; Language = language; PowerLink = powerLink; Timer = timer;
        Volume = volume; ExtraWidth = extraWidth; Windowed = windowed; Sound = sound; Music = music; Shadows = shadows;
    }
    public int Width { get; init; }
    public int Height { get; init; }
    public int FpsLimit { get; init; }
    public string Language { get; init; }
    public int PowerLink { get; init; }
    public int Timer { get; init; }
    public int Volume { get; init; }
    public int ExtraWidth { get; init; }
    public bool Windowed { get; init; }
    public bool Sound { get; init; }
    public bool Music { get; init; }
    public bool Shadows { get; init; }
}

/// <summary>
/// The client's Settings.ini: Latin-1 INI text whose [Options] and [Language] keys the hub sets.
/// Every other section, key and line is kept as it was.
/// </summary>
internal static class GameSettings
{
    /// <summary>
    /// Volume is written as MusicVolume, and Language goes under [Language] as Selected. Booleans
    /// are written as "1" or "0".
    /// </summary>
    static (string Section, string Key, string Value)[] Values(GamePreferences p) =>
    [
        ("Options", "Width", p.Width.ToString()), ("Options", "Height", p.Height.ToString()), ("Options", "FpsLimit", p.FpsLimit.ToString()),
        ("Options", "PowerLink", p.PowerLink.ToString()), ("Options", "Timer", p.Timer.ToString()), ("Options", "MusicVolume", p.Volume.ToString()),
        ("Options", "ExtraWidth", p.ExtraWidth.ToString()), ("Options", "Windowed", p.Windowed ? "1" : "0"), ("Options", "Sound", p.Sound ? "1" : "0"),
        ("Options", "Music", p.Music ? "1" : "0"), ("Options", "Shadows", p.Shadows ? "1" : "0"), ("Language", "Selected", p.Language),
    ];

    internal static string SettingsFile(string root) => Path.Combine(root, "Settings.ini");

    /// <summary>
    /// Values missing from the file, or not numbers, come from defaults.
    /// </summary>
    internal static GamePreferences Read(string root, GamePreferences defaults)
    {
        // With no file, the given defaults object itself is returned.
        if (!File.Exists(SettingsFile(root))) return defaults;
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string section = "";
        // Splitting on '\n' and trimming each line parses both CRLF and LF files. Keys before any
        // header are stored with an empty section, e.g. "/Key", which nothing reads.
        foreach (string line in Encoding.Latin1.GetString(File.ReadAllBytes(SettingsFile(root))).Split('\n').Select(l => l.Trim()))
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
            else if (line.IndexOf('=') is var at and > 0) found[section + "/" + line[..at].Trim()] = line[(at + 1)..].Trim();
        // Text that is not an integer falls back. For example, "Width=abc" gives defaults.Width.
        int Number(string key, int fallback) => found.TryGetValue("Options/" + key, out var v) && int.TryParse(v, out var n) ? n : fallback;
        // Only "0" or "1" count; "yes" or "true" keep the default.
        bool Flag(string key, bool fallback) => found.TryGetValue("Options/" + key, out var v) && v is "0" or "1" ? v == "1" : fallback;
        // Language is taken verbatim from [Language] Selected, without any check.
        return new(Number("Width", defaults.Width), Number("Height", defaults.Height), Number("FpsLimit", defaults.FpsLimit),
            found.GetValueOrDefault("Language/Selected", defaults.Language), Number("PowerLink", defaults.PowerLink), Number("Timer", defaults.Timer),
            Number("MusicVolume", defaults.Volume), Number("ExtraWidth", defaults.ExtraWidth), Flag("Windowed", defaults.Windowed),
            Flag("Sound", defaults.Sound), Flag("Music", defaults.Music), Flag("Shadows", defaults.Shadows));
    }

    /// <summary>
    /// Replaces the hub's keys where they stand and appends the missing ones to their section,
    /// adding the section when absent.
    /// </summary>
    internal static byte[] Configure(byte[] original, GamePreferences preferences)
    {
        var lines = Encoding.Latin1.GetString(original).Split("\r\n").ToList();
        // Drops the empty piece left by a final CRLF, so appended keys follow the last real line
        // and the join below does not double the ending.
        if (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);
        foreach (var (section, key, value) in Values(preferences))
        {
            // Each key searches afresh because earlier insertions shift indices; the first
            // matching header wins.
            int start = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            // A missing section is appended at the end of the file.
            if (start < 0) { lines.Add("[" + section + "]"); start = lines.Count - 1; }
            // A section ends at the next line starting with '[' or at the end of the file.
            int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
            if (end < 0) end = lines.Count;
            // Searches only the lines strictly between the header and end: end - start - 1 lines
            // from start + 1.
            int at = lines.FindIndex(start + 1, end - start - 1, l => l.IndexOf('=') is var i and > 0 && l[..i].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
            // A missing key goes at the end of its section, just before the next header. For
            // example, with no [Language], "[Language]" is appended and then "Selected=ENG" after
            // it.
            if (at < 0) lines.Insert(end, key + "=" + value); else lines[at] = key + "=" + value;
        }
        // Output always ends with one CRLF.
        return Encoding.Latin1.GetBytes(string.Join("\r\n", lines) + "\r\n");
    }
}
