namespace IxteRio.Launcher;

/// <summary>
/// The IXTERIO client's video, language and sound choices. Language is an index into
/// LauncherLanguages.Supported.
/// </summary>
internal sealed record ClientVideoSettings(int Resolution, int WindowMode, int Language, bool SoundOn, bool MusicOn);
