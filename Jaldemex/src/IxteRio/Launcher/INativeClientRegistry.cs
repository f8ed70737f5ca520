/*
 * Abstracts reading, writing and restoring native client registry video values as snapshots.
 */
namespace IxteRio.Launcher;

internal interface INativeClientRegistry
{
    NativeRegistrySnapshot Read();
    void Write(ClientVideoSettings settings);
    void Restore(NativeRegistrySnapshot snapshot);
}
