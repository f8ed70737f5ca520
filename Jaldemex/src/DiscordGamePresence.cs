/*
 * Shows running IXTERIO game clients as Discord Rich Presence through a separate helper process.
 * EnsureRunning copies the launcher executable into a cache folder named after its SHA-256, checks
 * the copy's hash, and starts it with a --discord-presence flag, the two game roots and the
 * preferences path. Run, given those same three paths, holds a named mutex derived from the
 * preferences path, polls Observe every five seconds, and sends Activity through
 * DiscordPresenceRpc while Status records progress. DiscordPresenceRpc exchanges length-prefixed
 * frames over local discord-ipc pipes, with a background Receive loop matching replies to requests
 * by nonce.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxteRio.Launcher;

namespace Jaldemex;

internal static class DiscordGamePresence
{
    internal const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
    internal const string Icon = "https://cdn.discordapp.com/app-icons/YOUR_DISCORD_APPLICATION_ID/YOUR_ICON_HASH.png?size=512";
    /// <summary>
    /// Set to 1 by Interlocked.Exchange while a launch task is in flight, so overlapping
    /// EnsureRunning calls start at most one; the task resets it in its finally block.
    /// </summary>
    private static int starting;
    /// <summary>
    /// Environment.TickCount64 value before which EnsureRunning returns at once; each attempt moves
    /// it 30 seconds ahead.
    /// </summary>
    private static long nextAttempt;

    /// <summary>
    /// The full path is upper-cased before hashing, so the launcher and the helper get the same
    /// name for one preferences file whatever its casing; only the first 12 hash bytes are kept,
    /// giving 24 hex characters after the session-local prefix.
    /// </summary>
    internal static string MutexName(string preferences) => "Local\\IXTERIO.DiscordPresence." +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(preferences).ToUpperInvariant()))[..12]);

    /// <summary>
    /// A null image returns false before any Path call; otherwise the file name must be main.exe in
    /// any casing and GameInstances.InRoot must accept the image for this root.
    /// </summary>
    internal static bool IsGame(string root, string image) => image is not null &&
        Path.GetFileName(image).Equals("main.exe", StringComparison.OrdinalIgnoreCase) &&
        GameInstances.InRoot(root, image);

    internal static PresenceGame[] Observe(string legend, string titan)
    {
        var games = new List<PresenceGame>();
        // Candidates are picked by process name first and then checked by image path; each Process
        // is disposed after it is inspected.
        foreach (Process p in Process.GetProcessesByName("main"))
            using (p)
            {
                try
                {
                    string? image = InstallationUseGuard.ReadImagePath(p.Id);
                    // The legend root is checked first, so an image accepted under both roots
                    // counts as legend.
                    string? realm = IsGame(legend, image) ? "legend" : IsGame(titan, image) ? "titan" : null;
                    // StartTime is local time, so it is converted to UTC before becoming Unix
                    // seconds.
                    if (realm is not null) games.Add(new PresenceGame(realm, p.Id, new DateTimeOffset(p.StartTime.ToUniversalTime()).ToUnixTimeSeconds()));
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
                {
                    // A process that exits mid-check or denies access is skipped instead of
                    // failing the whole scan.
                    continue;
                }
            }
        // Ordering by start time, then pid, gives the same array order across polls for the same
        // set of clients.
        return games.OrderBy(x => x.Started).ThenBy(x => x.Pid).ToArray();
    }

    internal static object Activity(PresenceGame[] games)
    {
        // Run calls this only after checking that games is non-empty.
        if (games.Length == 0) throw new ArgumentException("No active IXTERIO client");
        bool legend = games.Any(g => g.Realm == "legend");
        bool titan = games.Any(g => g.Realm == "titan");
        // Both realms give "Legend + Titan", and legend alone gives "Legend"; any set without a
        // legend entry falls through to "Titan".
        string heading = legend && titan ? "Legend + Titan" : legend ? "Legend" : "Titan";
        string season = legend && titan ? "Season 21 + Season 6.3" : legend ? "Season 21" : "Season 6.3";
        // The elapsed timer starts at the oldest client: clients started at Unix 1000 and 1300
        // give start 1000.
        var timestamps = new { start = games.Min(g => g.Started) };
        var assets = new { large_image = Icon, large_text = "IXTERIO · " + heading };
        var buttons = new[] { new { label = "Jogar IXTERIO", url = "https://games.example/downloads/" }, new { label = "Comunidade", url = "https://discord.gg/invite-placeholder" } };
        // JsonSerializer keeps these lower-case anonymous property names unchanged by default, so
        // they become the activity field names in the payload.
        return new { name = "IXTERIO", type = 0, status_display_type = 0, details = heading, state = season, timestamps, assets, buttons };
    }

    internal static void EnsureRunning(HubPreferences preferences)
    {
        // Interlocked.Exchange comes last so starting is set only when a launch really proceeds;
        // placed earlier, a skipped call would leave it at 1 with nothing to reset it.
        if (Program.TestMode || !preferences.DiscordPresenceEnabled || Environment.TickCount64 < nextAttempt ||
            Interlocked.Exchange(ref starting, 1) != 0) return;
        // Set before the task runs, so even a failed start throttles retries to one per 30
        // seconds.
        nextAttempt = Environment.TickCount64 + 30_000;
        // Preference values are read on the calling thread before the task starts.
        string legend = preferences.IxteRioRoot, titan = preferences.TitanRoot, prefs = HubFiles.Prefs;
        _ = Task.Run(() =>
        {
            // Any failure is logged, and the finally block clears starting so a call after the
            // 30-second window can retry.
            try
            {
                // An existing mutex means a helper already serves this preferences file; the
                // opened handle is released at once.
                if (Mutex.TryOpenExisting(MutexName(prefs), out var existing)) { existing.Dispose(); return; }
                string self = Environment.ProcessPath ?? throw new IOException("Launcher path unavailable");
                string selfHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(self))).ToLowerInvariant();
                // Naming the folder by the launcher's hash gives each distinct launcher binary its
                // own helper copy.
                string directory = Path.Combine(HubFiles.Base, "DiscordPresence", selfHash);
                Directory.CreateDirectory(directory);
                // The cache folder must be a real directory, not a reparse point such as a
                // junction, or the launch stops.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Presence cache redirected");
                string helper = Path.Combine(directory, "IXTERIO Presence.exe");
                if (!File.Exists(helper))
                {
                    // The copy goes to a unique temporary name, is hash-checked, and only then
                    // moved into place without overwrite; if another process created the helper
                    // meanwhile, the Move throws and the failure is logged.
                    string temporary = helper + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.Copy(self, temporary, false);
                    if (Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(temporary))).ToLowerInvariant() != selfHash)
                        throw new IOException("Presence helper changed");
                    File.Move(temporary, helper, false);
                }
                // An existing or just-moved helper is checked again, so a changed file is never
                // started.
                if ((File.GetAttributes(helper) & FileAttributes.ReparsePoint) != 0 ||
                    Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(helper))).ToLowerInvariant() != selfHash)
                    throw new IOException("Presence helper identity changed");
                // Started without the shell, without a window, with the cache folder as working
                // directory.
                var start = new ProcessStartInfo(helper)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = directory
                };
                // ArgumentList quotes each argument separately, so paths containing spaces arrive
                // intact.
                foreach (string argument in new[] { "--discord-presence", Path.GetFullPath(legend), Path.GetFullPath(titan), Path.GetFullPath(prefs) })
                    start.ArgumentList.Add(argument);
                using Process? child = Process.Start(start);
            }
            catch (Exception ex) { HubFiles.Log(new IOException("Discord presence could not start; game unchanged", ex)); }
            finally { Volatile.Write(ref starting, 0); }
        });
    }

    /// <summary>
    /// Returns true when the file is missing or lacks the property, and false for files over 64
    /// KiB, read or parse errors, or any value other than JSON true, so the string "true" disables
    /// presence.
    /// </summary>
    internal static bool Enabled(string preferences)
    {
        try
        {
            if (!File.Exists(preferences)) return true;
            if (new FileInfo(preferences).Length > 64 * 1024) return false;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(preferences));
            return !document.RootElement.TryGetProperty("discordPresenceEnabled", out JsonElement value) || value.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    internal static void Status(string state, PresenceGame[] games)
    {
        try
        {
            // The file sits beside the running executable, which for the helper is its cache
            // folder.
            string path = Path.Combine(AppContext.BaseDirectory, "presence-status.json");
            // Writing a temporary file and then moving it with overwrite replaces the status file
            // in one step; every error is ignored.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new
            {
                atUtc = DateTimeOffset.UtcNow,
                state,
                applicationId = ApplicationId,
                realms = games.Select(g => g.Realm).Distinct().ToArray(),
                activeClients = games.Length,
                tokenRead = false
            }));
            File.Move(path + ".tmp", path, true);
        }
        catch { }
    }

    /// <summary>
    /// Returns 2 when any path is relative and 0 in every other case, including when another helper
    /// already owns the mutex.
    /// </summary>
    internal static async Task<int> Run(string legend, string titan, string preferences)
    {
        if (!Path.IsPathFullyQualified(legend) || !Path.IsPathFullyQualified(titan) || !Path.IsPathFullyQualified(preferences))
            return 2;
        // Only the instance that creates and owns the mutex continues; the others exit with 0.
        using var owner = new Mutex(true, MutexName(preferences), out bool owned);
        if (!owned) return 0;
        DiscordPresenceRpc? rpc = null;
        // Serialized form of the last activity Discord accepted, compared each pass to skip
        // resending unchanged data.
        string? published = null;
        // After a client has been seen once, the next pass with no clients ends the loop.
        bool observed = false;
        // Limits only the wait for the first client: after two minutes with none, the helper
        // exits.
        var wait = Stopwatch.StartNew();
        try
        {
            // Rechecked every pass, so disabling presence in preferences or creating presence.stop
            // ends the loop within one delay.
            while (Enabled(preferences) && !File.Exists(Path.Combine(AppContext.BaseDirectory, "presence.stop")))
            {
                PresenceGame[] games = Observe(legend, titan);
                if (games.Length == 0 && observed) break;
                if (games.Length == 0)
                {
                    Status("waiting-for-game", games);
                    if (wait.Elapsed > TimeSpan.FromMinutes(2)) break;
                    await Task.Delay(5_000);
                    continue;
                }
                observed = true;
                // The serialized string serves only as a comparison key; Activity is built again
                // for the actual send.
                string activity = JsonSerializer.Serialize(Activity(games));
                try
                {
                    if (rpc is null)
                    {
                        rpc = await DiscordPresenceRpc.Connect();
                        // A fresh connection carries no activity yet, so clearing published forces
                        // a send.
                        published = null;
                    }
                    // Connect returns null when no pipe completes a handshake; the next pass tries
                    // again.
                    if (rpc is null) Status("waiting-for-discord", games);
                    else if (published != activity)
                    {
                        await rpc.SetActivity(Activity(games));
                        published = activity;
                        Status("connected", games);
                    }
                    else
                    {
                        // Pump throws IOException once the receive loop has ended, which sends
                        // control to the reconnect branch.
                        await rpc.Pump();
                        Status("connected", games);
                    }
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException or JsonException or ObjectDisposedException)
                {
                    // Dropping the connection and published makes the next pass reconnect and
                    // resend the activity.
                    rpc?.Dispose();
                    rpc = null;
                    published = null;
                    Status("reconnecting", games);
                }
                await Task.Delay(5_000);
            }
            return 0;
        }
        finally
        {
            // Sending a null activity clears the presence; if that fails, the status records
            // disconnected, and the connection is disposed either way.
            if (rpc is not null)
            {
                try { await rpc.SetActivity(null); Status("cleared", Array.Empty<PresenceGame>()); }
                catch { Status("disconnected", Array.Empty<PresenceGame>()); }
                rpc.Dispose();
            }
        }
    }
}

/// <summary>
/// Holds one Discord IPC connection: a stream, a background reader started by Handshake, and the
/// requests still waiting for replies.
/// </summary>
internal sealed class DiscordPresenceRpc : IDisposable
{
    /// <summary>
    /// Upper bound on a frame payload, enforced on both Read and Write.
    /// </summary>
    private const int MaximumFrame = 64 * 1024;
    private readonly Stream stream;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Lets only one frame be written at a time, so the header and payload of a Receive reply and
    /// of a SetActivity request never interleave.
    /// </summary>
    private readonly SemaphoreSlim writer = new(1, 1);
    /// <summary>
    /// Maps each outstanding request nonce to the completion its caller awaits.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<bool>> pending = new();
    private Task? receiver;
    /// <summary>
    /// Set to 1 when the receive loop ends, whatever the reason.
    /// </summary>
    private int closed;

    internal DiscordPresenceRpc(Stream stream) => this.stream = stream;

    /// <summary>
    /// Tries pipes discord-ipc-0 through discord-ipc-9, each with a 175 ms connect timeout, and
    /// returns the first that completes a handshake, or null when none does.
    /// </summary>
    internal static async Task<DiscordPresenceRpc?> Connect()
    {
        for (int index = 0; index < 10; index++)
        {
            var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "discord-ipc-" + index, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
            DiscordPresenceRpc? rpc = null;
            try
            {
                using var ct = new CancellationTokenSource(175);
                await pipe.ConnectAsync(ct.Token);
                rpc = new DiscordPresenceRpc(pipe);
                await rpc.Handshake();
                return rpc;
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                // Disposing the rpc also disposes its stream; otherwise only the pipe needs
                // disposing.
                if (rpc is not null) rpc.Dispose(); else pipe.Dispose();
            }
        }
        return null;
    }

    /// <summary>
    /// Sends opcode 0 with version 1 and the application id, then reads up to 32 frames within one
    /// 3-second limit; opcode 3 frames are echoed back as opcode 4, and any opcode other than 1
    /// ends the handshake.
    /// </summary>
    internal async Task Handshake()
    {
        using var ct = new CancellationTokenSource(3_000);
        await Write(0, JsonSerializer.SerializeToUtf8Bytes(new { v = 1, client_id = DiscordGamePresence.ApplicationId }), ct.Token);
        for (int count = 0; count < 32; count++)
        {
            var (opcode, payload) = await Read(ct.Token);
            if (opcode == 3) await Write(4, payload, ct.Token);
            else if (opcode != 1) throw new InvalidDataException("Discord handshake closed");
            else
            {
                using var document = JsonDocument.Parse(payload);
                if (document.RootElement.TryGetProperty("evt", out JsonElement value) && value.GetString() == "READY")
                {
                    receiver = Receive();
                    return;
                }
                // The ValueKind check comes first because value is a default element when evt is
                // absent, and GetString on it would throw.
                if (value.ValueKind == JsonValueKind.String && value.GetString() == "ERROR")
                    throw new InvalidDataException("Discord application rejected");
            }
        }
        // Reached after 32 frames arrive without a READY event.
        throw new InvalidDataException("Discord READY absent");
    }

    /// <summary>
    /// Runs until Dispose cancels lifetime or a read fails, echoing opcode 3 frames and completing
    /// pending requests from opcode 1 replies.
    /// </summary>
    private async Task Receive()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                var (opcode, payload) = await Read(lifetime.Token);
                if (opcode == 3) await Write(4, payload, lifetime.Token);
                else if (opcode == 4) continue;
                else if (opcode != 1) throw new IOException("Discord connection closed");
                else
                {
                    using JsonDocument document = JsonDocument.Parse(payload);
                    JsonElement root = document.RootElement;
                    // Replies whose nonce matches no pending request are ignored.
                    if (root.TryGetProperty("nonce", out JsonElement nonceValue) && nonceValue.ValueKind == JsonValueKind.String &&
                        pending.TryGetValue(nonceValue.GetString()!, out TaskCompletionSource<bool>? completion))
                    {
                        bool error = root.TryGetProperty("evt", out JsonElement eventName) && eventName.GetString() == "ERROR";
                        bool responded = root.TryGetProperty("cmd", out JsonElement command) && command.GetString() == "SET_ACTIVITY";
                        // A reply fails its request when evt is ERROR or when cmd is not
                        // SET_ACTIVITY.
                        if (error || !responded) completion.TrySetException(new InvalidDataException("Discord rejected activity"));
                        else completion.TrySetResult(true);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or InvalidDataException or JsonException or ObjectDisposedException) { }
        finally
        {
            // Failing every pending request lets a waiting SetActivity throw at once instead of
            // waiting out its 3-second timeout.
            Volatile.Write(ref closed, 1);
            foreach (TaskCompletionSource<bool> completion in pending.Values)
                completion.TrySetException(new IOException("Discord connection closed"));
        }
    }

    /// <summary>
    /// Checks the connection, registers the nonce before writing so a reply cannot arrive
    /// unmatched, and waits up to 3 seconds in total for the write and the reply; a null activity
    /// clears the presence.
    /// </summary>
    internal async Task SetActivity(object? activity)
    {
        await Pump();
        using var ct = new CancellationTokenSource(3_000);
        string nonce = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the caller's continuation off the receive loop's
        // thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!pending.TryAdd(nonce, completion)) throw new IOException("Duplicate Discord request");
        try
        {
            await Write(1, JsonSerializer.SerializeToUtf8Bytes(new { cmd = "SET_ACTIVITY", args = new { pid = Environment.ProcessId, activity }, nonce }), ct.Token);
            await completion.Task.WaitAsync(ct.Token);
        }
        finally { pending.TryRemove(nonce, out _); }
    }

    /// <summary>
    /// Throws when Handshake never started the receiver or the receiver has ended, and otherwise
    /// returns a completed task.
    /// </summary>
    internal Task Pump()
    {
        if (receiver is null || Volatile.Read(ref closed) != 0 || receiver.IsCompleted)
            throw new IOException("Discord is not connected");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each frame is an 8-byte header, a little-endian int32 opcode then a little-endian int32
    /// payload length, followed by the payload, for example opcode 1 with a 200-byte payload
    /// becomes 208 bytes.
    /// </summary>
    internal async Task Write(int opcode, byte[] payload, CancellationToken ct)
    {
        if (payload.Length > MaximumFrame) throw new InvalidDataException("Discord frame too large");
        await writer.WaitAsync(ct);
        try
        {
            byte[] header = new byte[8];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header, opcode);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), payload.Length);
            await stream.WriteAsync(header, ct);
            await stream.WriteAsync(payload, ct);
            await stream.FlushAsync(ct);
        }
        finally { writer.Release(); }
    }

    internal async Task<(int opcode, byte[] body)> Read(CancellationToken ct)
    {
        byte[] header = new byte[8];
        await stream.ReadExactlyAsync(header, ct);
        int opcode = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header);
        int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
        // Opcode and length are checked before the payload buffer is allocated, so a corrupt
        // header cannot request more than 64 KiB.
        if (opcode < 0 || opcode > 4 || length < 0 || length > MaximumFrame) throw new InvalidDataException("Invalid Discord IPC frame");
        byte[] payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct);
        return (opcode, payload);
    }

    public void Dispose()
    {
        // Cancelling lifetime stops the receive loop; disposing the stream ends any read still in
        // progress.
        if (!lifetime.IsCancellationRequested) lifetime.Cancel();
        stream.Dispose();
    }
}
