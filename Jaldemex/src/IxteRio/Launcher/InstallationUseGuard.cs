using System.Diagnostics;

namespace IxteRio.Launcher;

/// <summary>
/// What could be seen of one client process: whether it has exited, its image path, and whether
/// its identity could not be read.
/// </summary>
internal sealed record NativeImageObservation(bool Exited, string? ImagePath, bool Unknown);

internal static class InstallationUseGuard
{
    /// <summary>
    /// The process's full image path, or null when it has gone or cannot be read.
    /// </summary>
    internal static string? ReadImagePath(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.MainModule?.FileName;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Only a proven exit lets files be replaced: a process whose image cannot be read blocks, and
    /// so does one running from inside this installation.
    /// </summary>
    internal static bool BlocksUpdate(string root, NativeImageObservation observation) =>
        !observation.Exited && (observation.Unknown || Jaldemex.GameInstances.InRoot(root, observation.ImagePath));
}
