/*
 * Captures and writes window preference values keyed by name as nullable integers.
 */
namespace Titan.Launcher;

internal interface IWindowPreferences
{
    Dictionary<string, int?> Capture();
    void Write(IReadOnlyDictionary<string, int?> values);
}
