using System.Diagnostics;
using System.Security.Cryptography;
using IxteRio.Updater;

namespace IxteRio.LaunchGate;

internal static class StarterGate
{
    /// <summary>
    /// Starts the client that the evidence names, from its own folder, only while the file still has
    /// the verified size and hash. The file stays open without write sharing until the process has
    /// started, so it cannot be swapped between the check and the start.
    /// </summary>
    internal static async Task<Process> StartGameAsync(UpdateResult result, string root, CancellationToken ct)
    {
        if (result is not { Ready: true, LaunchEvidence: { } evidence } ||
            !string.Equals(Path.GetFullPath(evidence.Root), Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Conclua a instalação.");
        await using var client = new FileStream(evidence.ClientPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (client.Length != evidence.ClientSize || Convert.ToHexStringLower(await SHA256.HashDataAsync(client, ct)) != evidence.ClientSha256)
            throw new IOException("O cliente mudou depois da verificação. Use Reparar.");
        ct.ThrowIfCancellationRequested();
        return Process.Start(new ProcessStartInfo(evidence.ClientPath) { UseShellExecute = false, WorkingDirectory = evidence.Root })
            ?? throw new IOException("Não foi possível abrir o jogo.");
    }
}
