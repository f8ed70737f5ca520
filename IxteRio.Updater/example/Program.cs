// Installs, updates or repairs a client from a signed release:
//   <manifest URL> <public key PEM file> <install folder> [--repair] [--check-only] [--compact] [--sequential]
using IxteRio.Updater;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <manifest URL> <public key PEM file> <install folder> [--repair] [--check-only] [--compact] [--sequential]");
    return 1;
}
try
{
    using var updater = new ClientUpdater(new Uri(args[0]), File.ReadAllText(args[1]), args[2])
    {
        RequireInstalledRelease = args.Contains("--check-only"),
        UseCompactInstall = args.Contains("--compact"),
        UseSequentialInstall = args.Contains("--sequential")
    };
    var result = await updater.RunAsync(new Printer(), args.Contains("--repair"), CancellationToken.None);
    Console.WriteLine($"Ready={result.Ready} Client={result.ClientPath} Version={result.Version}");
    return 0;
}
catch (UpdateException error)
{
    Console.WriteLine($"{error.Code}: {error.Message}");
    return 1;
}

/// <summary>
/// Prints each report as it comes, in order.
/// </summary>
sealed class Printer : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value) => Console.WriteLine(value);
}
