namespace Titan.Launcher;

internal static class Installer
{
    internal static string DefaultRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "JaldemexGames", "Games", "Titan");

    /// <summary>
    /// A ZIP entry must lie under prefix, with no empty, "." or ".." segment, no backslash and no
    /// drive or stream colon. Returns the path below prefix.
    /// </summary>
    internal static string ValidateEntry(string entry, string prefix)
    {
        if (!entry.StartsWith(prefix, StringComparison.Ordinal) || entry.Length == prefix.Length || entry.Contains('\\') || entry.Contains(':'))
            throw new InvalidDataException("Entrada ZIP inválida.");
        string relative = entry[prefix.Length..];
        if (relative.Split('/').Any(part => part is "" or "." or "..") || Path.IsPathRooted(relative))
            throw new InvalidDataException("Entrada ZIP inválida.");
        return relative;
    }
}
