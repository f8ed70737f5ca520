/*
 * Reads, writes and restores three client values under one key of the current user's registry.
 * Read captures each value with its kind, or its absence, into a snapshot. Write stores new
 * settings, and Restore puts a snapshot back, deleting values that were absent, so a caller can
 * undo a failed write.
 */
using Microsoft.Win32;

namespace IxteRio.Launcher;

/// <summary>
/// One registry value as it was found: absent values keep Exists false.
/// </summary>
internal sealed record NativeRegistryValue(bool Exists, RegistryValueKind Kind, object? Value);
internal sealed record NativeRegistrySnapshot(NativeRegistryValue Resolution, NativeRegistryValue WindowMode, NativeRegistryValue Language);

/// <summary>
/// The client reads its resolution, window mode and language from the current user's registry.
/// </summary>
internal sealed class NativeClientRegistry : INativeClientRegistry
{
    const string Key = @"Software\Webzen\Mu\Config";
    /// <summary>
    /// The order here matches the snapshot's fields and the values array in Restore.
    /// </summary>
    static readonly string[] Names = ["Resolution", "WindowMode", "LangSelection"];

    public NativeRegistrySnapshot Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Key);
        // DoNotExpandEnvironmentNames keeps expandable strings as stored, so Restore writes back
        // the same text. A missing key makes all three values absent.
        NativeRegistryValue Value(string name) => key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is { } value
            ? new(true, key.GetValueKind(name), value) : new(false, RegistryValueKind.None, null);
        return new(Value(Names[0]), Value(Names[1]), Value(Names[2]));
    }

    public void Write(ClientVideoSettings settings)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key, true);
        key.SetValue(Names[0], settings.Resolution, RegistryValueKind.DWord);
        key.SetValue(Names[1], settings.WindowMode, RegistryValueKind.DWord);
        // The language is stored as the Code string of LauncherLanguages.Supported at index
        // settings.Language; an index outside the list throws.
        key.SetValue(Names[2], Jaldemex.LauncherLanguages.Supported[settings.Language].Code, RegistryValueKind.String);
    }

    public void Restore(NativeRegistrySnapshot snapshot)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key, true);
        NativeRegistryValue[] values = [snapshot.Resolution, snapshot.WindowMode, snapshot.Language];
        for (int i = 0; i < Names.Length; i++)
            if (values[i].Exists) key.SetValue(Names[i], values[i].Value!, values[i].Kind);
            else key.DeleteValue(Names[i], false);
    }
}
