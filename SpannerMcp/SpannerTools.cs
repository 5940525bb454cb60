using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using System.Security.Cryptography;
using System.Diagnostics;

[McpServerToolType]
public static class SpannerTools
{
    // The key Spanner encrypts this connection's session token with (RSA-OAEP).
    private static RSA _rsa = RSA.Create(2048);
    private static string? _sessionToken;
    private static string? _systemInstructions;
    private static JsonElement? _toolsSchema;
    // One pairing at a time: tool calls can arrive in parallel, and the second one waits
    // rather than starting a second pairing while the first is still waiting for a decision.
    private static readonly SemaphoreSlim _pairingLock = new(1, 1);
    // Set when Spanner stops recognising this connection, or when the user declines it. The
    // message is handed back to every command afterwards instead of pairing again: that would
    // only re-ask the user, and the answer to a new request is not a reassurance that the old
    // connection works.
    private static volatile string? _connectionEnded;
    private const string ConnectionEndedMessage =
        " Nothing was run. Call get_spanner_tools to make a new connection: the user is asked to allow it in Spanner, and it returns Spanner's current instructions, tools and open documents. IDs from before the connection ended may now belong to other objects, so look them up again.";

    // A pairing request still waiting on the user: its request and response files, and the
    // starting time of the Spanner instance it was made to.
    private static (string reqFile, string resFile, DateTime? spannerStarted)? _pendingPairing;

    // How long to wait for Spanner to reply before telling the caller that something is wrong.
    // A generous default, because the bridge has no way of telling a command that is still
    // running from one that will never finish: a command Spanner has stopped at a breakpoint
    // simply never replies, and would keep this call open for good.
    private static readonly TimeSpan ReplyTimeout = ReadReplyTimeout();

    private static readonly TimeSpan ProgressInterval = TimeSpan.FromSeconds(5);

    private static readonly Regex McpImageRegex = new(@"\[MCP_IMAGE:([^:\]]+):([^:\]]+):([^:\]]*):([A-Za-z0-9+/=]+)\]", RegexOptions.Compiled);

    private static TimeSpan ReadReplyTimeout()
    {
        string[] arguments = Environment.GetCommandLineArgs();
        int index = Array.FindIndex(arguments, a => a.Equals("--timeout", StringComparison.OrdinalIgnoreCase));
        // A trailing "--timeout" with no value after it counts as absent, so the environment
        // variable is read instead.
        string? value = index < 0 || index + 1 >= arguments.Length
            ? Environment.GetEnvironmentVariable("SPANNER_MCP_TIMEOUT")
            : arguments[index + 1];

        // An unparsable, zero or negative value falls back to 30 minutes; "--timeout 90" gives 90
        // seconds, and the argument wins over SPANNER_MCP_TIMEOUT.
        return int.TryParse(value, out int seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds)
            : TimeSpan.FromMinutes(30);
    }

    private static string Describe(TimeSpan span)
    {
        // Whole minutes print as minutes, anything else as seconds: 30 minutes gives "30 minutes",
        // 90 seconds gives "90 seconds" rather than "1 minute".
        return span.TotalMinutes >= 1 && span.Seconds == 0
            ? $"{(int)span.TotalMinutes} minute{((int)span.TotalMinutes == 1 ? "" : "s")}"
            : $"{(int)span.TotalSeconds} seconds";
    }

    // The one token owning a command's lifetime from here on: its timeout and the client's
    // interrupt.
    private static CancellationTokenSource CommandCancellation(CancellationToken clientCancellation)
    {
        var linked = CancellationTokenSource.CreateLinkedTokenSource(clientCancellation);
        // One minute past ReplyTimeout, so the wait loop's own timeout normally fires first and
        // returns its explanatory message; this token then only catches waits the loop does not
        // bound, such as the pairing lock.
        linked.CancelAfter(ReplyTimeout + TimeSpan.FromMinutes(1));
        return linked;
    }

    private const string SpannerProcessName = "Spanner";
    private const string NotRecognisedError = "MCP process not recognised by Spanner.";

    private static bool IsSpannerRunning()
    {
        // Only a Spanner in the session this bridge runs in counts.
        int session = Process.GetCurrentProcess().SessionId;
        Process[] processes = Process.GetProcessesByName(SpannerProcessName);
        try
        {
            // A Spanner in another user's session cannot see this user's folder, so it would never
            // answer.
            return processes.Any(process => process.SessionId == session);
        }
        finally
        {
            foreach (Process process in processes)
                process.Dispose();
        }
    }

    // Starting time of the Spanner instance belonging to this session, or null while it is
    // gone: the key a pairing is tracked by below.
    private static DateTime? SpannerStartTime()
    {
        int session = Process.GetCurrentProcess().SessionId;
        DateTime? newest = null;
        foreach (Process process in Process.GetProcessesByName(SpannerProcessName))
        {
            using (process)
            {
                if (process.SessionId != session)
                    continue;

                try
                {
                    // Several instances in the session: the newest start time wins.
                    if (!newest.HasValue || process.StartTime > newest.Value)
                        newest = process.StartTime;
                }
                catch
                {
                    // Could not ask this one (gone, or not ours to ask): skip it.
                }
            }
        }

        return newest;
    }

    // A command is handed to the running Spanner process. Failing here tells the caller to
    // ask the user to reopen Spanner rather than timing out much later.
    private static void EnsureSpannerRunning()
    {
        if (!IsSpannerRunning())
            throw new BridgeException("Error: Spanner is not running. Ask the user to open Spanner, then try again.");
    }

    // The watch folder takes its files out as soon as a command is served, but a crash or a
    // killed bridge can strand one: nothing deletes them afterwards. Sweeping on startup keeps
    // the folder to what a live conversation needs; the day of slack covers long-running
    // commands that legitimately stay there.
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    internal static void SweepWatchFolder()
    {
        try
        {
            // Files last written over a day ago count as stranded; anything newer may belong to a
            // command still running.
            DateTime stranded = DateTime.Now.AddDays(-1);
            foreach (string prefix in new[] { "cmd_", "res_", "pair_" })
            {
                // The "res_" prefix does not match pairing replies, which are named "pair_res_";
                // those are covered by "pair_".
                foreach (string file in Directory.EnumerateFiles(WatchFolder, prefix + "*"))
                    // Only request and response files (.json) and their unfinished copies (.tmp).
                    if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        if (File.GetLastWriteTime(file) < stranded)
                            TryDelete(file);
            }
        }
        catch { }
    }

    // A reply that arrives after the wait gave up is read by nobody: watch for it for as long
    // as a reply may take, and remove it rather than leaving it in the folder.
    private static void DeleteLateReply(string resFile)
    {
        _ = Task.Run(async () =>
        {
            var waited = Stopwatch.StartNew();
            // Bounded by ReplyTimeout so this background task always ends even if no reply ever
            // comes.
            while (waited.Elapsed < ReplyTimeout)
            {
                if (File.Exists(resFile))
                {
                    await Task.Delay(200); // Spanner may still be writing it
                    TryDelete(resFile);
                    return;
                }
                await Task.Delay(1000);
            }
        });
    }

    private static string WatchFolder
    {
        get
        {
            // Created on every access so a folder removed while running is restored before the
            // next write.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SpannerProcessName, "Automation");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    [McpServerTool]
    [Description("Call this first, and again whenever execute_spanner_command says the connection has ended. Connects to Spanner if needed (the user allows the connection in Spanner) and returns its system instructions and the schema of every command execute_spanner_command accepts.")]
    public static async Task<string> GetSpannerTools(IProgress<ProgressNotificationValue>? progress = null, CancellationToken cancellationToken = default)
    {
        using var cts = CommandCancellation(cancellationToken);
        try
        {
            EnsureSpannerRunning();
            string token = await EnsurePairedWithSpannerAsync(cts.Token, progress);
            string result = await SendSystemAsync(token, cts.Token, progress);
            if (IsNotRecognised(result))
            {
                // Spanner was restarted since this connection was made: its token means nothing
                // now. Make a new connection instead of failing; a declined pairing ends with
                // the user's reason like everywhere else.
                Interlocked.CompareExchange(ref _sessionToken, null, token);
                token = await EnsurePairedWithSpannerAsync(cts.Token, progress);
                result = await SendSystemAsync(token, cts.Token, progress);
            }
            // A reply Spanner recognises means the connection works again.
            if (!IsNotRecognised(result)) _connectionEnded = null;
            return result;
        }
        catch (BridgeException ex)
        {
            return ex.Message;
        }
    }

    [McpServerTool]
    [Description("Executes an automation command in the Spanner desktop application.")]
    public static async Task<IEnumerable<ModelContextProtocol.Protocol.ContentBlock>> ExecuteSpannerCommand(
        [Description("The exact name of the Spanner command or tool to run")] string commandName,
        [Description("JSON object string containing the parameters for the command")] string parametersJson = "{}",
        IProgress<ProgressNotificationValue>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var cts = CommandCancellation(cancellationToken);
        try
        {
            if (!string.IsNullOrWhiteSpace(parametersJson))
            {
                try
                {
                    // Parsed only to reject malformed text before anything is written to the
                    // folder; the string itself is passed on unchanged. Empty or blank input skips
                    // the check.
                    using var doc = JsonDocument.Parse(parametersJson);
                }
                catch (JsonException ex)
                {
                    return [new ModelContextProtocol.Protocol.TextContentBlock { Text = $"Error: parametersJson is not valid JSON ({ex.Message}). Pass the parameters as a JSON object's text, e.g. {{\"Name\":\"value\"}}." }];
                }
            }

            EnsureSpannerRunning();
            // A declined or ended connection stays ended: asking again lands on the same
            // answer, and the message carries the reason saying so.
            string? ended = _connectionEnded;
            // The ended message is returned only while no token is held, so a pairing made since
            // then lets commands through again.
            if (ended is not null && string.IsNullOrEmpty(_sessionToken))
                return [new ModelContextProtocol.Protocol.TextContentBlock { Text = $"Error: {ended}{ConnectionEndedMessage}" }];
            string token = await EnsurePairedWithSpannerAsync(cts.Token, progress);

            string result = await SendCommandAsync(token, commandName, parametersJson, cts.Token, progress);
            // Spanner no longer knows this token (it was restarted since we paired): drop the
            // pairing so get_spanner_tools pairs again instead of failing the same way forever.
            if (IsNotRecognised(result))
            {
                // Same compare-and-clear as above: a newer token from a concurrent pairing
                // survives.
                Interlocked.CompareExchange(ref _sessionToken, null, token);
                _connectionEnded = "Spanner no longer recognises this connection: it was restarted, so the connection has ended.";
                return [new ModelContextProtocol.Protocol.TextContentBlock { Text = $"Error: {_connectionEnded}{ConnectionEndedMessage}" }];
            }
            if (result.Contains("[MCP_IMAGE:", StringComparison.Ordinal))
            {
                // The response is enveloped: {"id":"…","command":"…","result":"[MCP_IMAGE:...]\n…"}.
                // Its result is returned as text blocks and image blocks.
                using var doc = JsonDocument.Parse(result);
                if (doc.RootElement.TryGetProperty("result", out var tr) && tr.ValueKind == JsonValueKind.String)
                    return ToContentBlocks(tr.GetString() ?? string.Empty);
            }
            return [new ModelContextProtocol.Protocol.TextContentBlock { Text = result }];
        }
        catch (BridgeException ex)
        {
            return [new ModelContextProtocol.Protocol.TextContentBlock { Text = ex.Message }];
        }
    }


    // The not-recognised error is specific enough to spot: the request path prints it as
    // {"error":"MCP process not recognised by Spanner."} and nothing else is ever shaped that way.
    private static bool IsNotRecognised(string reply)
    {
        // The length cap keeps a large ordinary reply that merely quotes the error text from being
        // parsed and taken for it.
        if (reply.Length > 200 || !reply.Contains(NotRecognisedError, StringComparison.Ordinal)) return false;
        try
        {
            using var doc = JsonDocument.Parse(reply);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && error.GetString() == NotRecognisedError;
        }
        catch (JsonException) { return false; }
    }

    private static async Task<string> SendSystemAsync(string token, CancellationToken ct, IProgress<ProgressNotificationValue>? progress)
    {
        string id = Guid.NewGuid().ToString("N");
        string tmpFile = Path.Combine(WatchFolder, "cmd_" + id + ".tmp");
        string cmdFile = Path.Combine(WatchFolder, "cmd_" + id + ".json");
        string resFile = Path.Combine(WatchFolder, "res_" + id + ".json");

        var cmd = new
        {
            type = "SYSTEM",
            id = id,
            pid = Environment.ProcessId,
            token = token,
            respondTo = resFile
        };

        // Written under a .tmp name and then renamed, so the watcher only ever sees a complete
        // .json request.
        await File.WriteAllTextAsync(tmpFile, JsonSerializer.Serialize(cmd), ct);
        File.Move(tmpFile, cmdFile);

        return await WaitForResponseFileAsync(resFile, cmdFile, ct, progress, "Spanner is working on it");
    }

    private static async Task<string> SendCommandAsync(string token, string commandName, string parametersJson, CancellationToken ct, IProgress<ProgressNotificationValue>? progress)
    {
        string id = Guid.NewGuid().ToString("N");
        string tmpFile = Path.Combine(WatchFolder, "cmd_" + id + ".tmp");
        string cmdFile = Path.Combine(WatchFolder, "cmd_" + id + ".json");
        string resFile = Path.Combine(WatchFolder, "res_" + id + ".json");

        var cmd = new
        {
            type = "COMMAND",
            id = id,
            pid = Environment.ProcessId,
            token = token,
            command = commandName,
            parameters = parametersJson,
            respondTo = resFile
        };

        await File.WriteAllTextAsync(tmpFile, JsonSerializer.Serialize(cmd), ct);
        File.Move(tmpFile, cmdFile);

        return await WaitForResponseFileAsync(resFile, cmdFile, ct, progress, "Spanner is working on it");
    }

    private static List<ModelContextProtocol.Protocol.ContentBlock> ToContentBlocks(string result)
    {
        var blocks = new List<ModelContextProtocol.Protocol.ContentBlock>();
        int last = 0;
        foreach (Match m in McpImageRegex.Matches(result))
        {
            // Text between images is kept as its own block; whitespace-only stretches are dropped.
            string before = result[last..m.Index].Trim();
            if (before.Length > 0)
                blocks.Add(new ModelContextProtocol.Protocol.TextContentBlock { Text = before });
            // Group 3 is the name and group 2 the second field, shown in this text block before
            // the image itself; group 1 becomes the MIME type.
            blocks.Add(new ModelContextProtocol.Protocol.TextContentBlock { Text = $"Image '{m.Groups[3].Value}' ({m.Groups[2].Value}) loaded." });
            blocks.Add(new ModelContextProtocol.Protocol.ImageContentBlock
            {
                MimeType = m.Groups[1].Value,
                Data = System.Text.Encoding.UTF8.GetBytes(m.Groups[4].Value)
            });
            last = m.Index + m.Length;
        }
        // With no image marker matched, the whole result goes back as one untouched text block.
        if (blocks.Count == 0)
            return [new ModelContextProtocol.Protocol.TextContentBlock { Text = result }];
        string rest = result[last..].Trim();
        if (rest.Length > 0)
            blocks.Add(new ModelContextProtocol.Protocol.TextContentBlock { Text = rest });
        return blocks;
    }

    private static async Task<string> EnsurePairedWithSpannerAsync(CancellationToken ct, IProgress<ProgressNotificationValue>? progress = null)
    {
        // Fast path without the lock; the check is repeated under the lock because another caller
        // may have paired while this one waited.
        if (!string.IsNullOrEmpty(_sessionToken)) return _sessionToken!;

        await _pairingLock.WaitAsync(ct);
        try
        {
            if (!string.IsNullOrEmpty(_sessionToken)) return _sessionToken!;

            // A request already waiting on the user, from a call that was abandoned (timeout or
            // interrupt) while Spanner was still answering it, is picked up instead of opening a
            // second prompt: the same window, an answer given, would otherwise be asked again
            // for nothing. "Already waiting" means the same Spanner instance: a restarted
            // Spanner knows nothing of requests made to the one before it.
            DateTime? spannerStarted = SpannerStartTime();
            string reqFile;
            string resFile;
            (string reqFile, string resFile, DateTime? spannerStarted)? pending = _pendingPairing;
            // Both start times null (no Spanner found either time) also match, so a pending
            // request is reused then as well.
            if (pending is { } existing && existing.spannerStarted == spannerStarted)
            {
                reqFile = existing.reqFile;
                resFile = existing.resFile;
            }
            else
            {
                // Dead: either its Spanner is gone (recognised by its startup time) or there is
                // none. Drop the request so Spanner stops asking for it, and start over on the
                // current instance.
                if (pending is { } stale)
                    TryDelete(stale.reqFile);
                _pendingPairing = null;

                // A fresh key for every pairing request.
                _rsa.Dispose();
                _rsa = RSA.Create(2048);

                string id = Guid.NewGuid().ToString("N");
                string tmpFile = Path.Combine(WatchFolder, "pair_" + id + ".tmp");
                reqFile = Path.Combine(WatchFolder, "pair_" + id + ".json");
                resFile = Path.Combine(WatchFolder, "pair_res_" + id + ".json");

                string clientName = Environment.GetCommandLineArgs().SkipWhile(a => !a.Equals("--client", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault() ?? "AI Agent";

                var request = new
                {
                    type = "PAIR_REQUEST",
                    id = id,
                    pid = Environment.ProcessId,
                    clientName,
                    publicKey = Convert.ToBase64String(_rsa.ExportRSAPublicKey()),
                    respondTo = resFile
                };

                await File.WriteAllTextAsync(tmpFile, JsonSerializer.Serialize(request), ct);
                File.Move(tmpFile, reqFile);

                _pendingPairing = (reqFile, resFile, spannerStarted);
            }

            string resultText;
            try
            {
                // The late-reply cleaner is off here: an abandoned pairing reply must stay in
                // place for a later call that reuses the pending request to read.
                resultText = await WaitForResponseFileAsync(resFile, reqFile, ct, progress, "Waiting for the user to allow this connection in Spanner", deleteLateReply: false);
            }
            catch (BridgeException)
            {
                // A failed wait forgets the request so the next call starts fresh; a cancelled
                // wait keeps it, so a retry picks up the same prompt.
                _pendingPairing = null;
                throw;
            }
            _pendingPairing = null;

            using var doc = JsonDocument.Parse(resultText);
            var root = doc.RootElement;
            // A declined connection: no second request now (it would only re-ask), and no retried
            // pairing behind the user's back; the message carries the user's own reason.
            if (!root.TryGetProperty("pairingApproved", out var approved) || approved.ValueKind != JsonValueKind.True)
            {
                string? reason = root.TryGetProperty("errorMessage", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString()
                    : root.TryGetProperty("error", out var errorText) && errorText.ValueKind == JsonValueKind.String ? errorText.GetString()
                    : null;
                string ended = reason is null ? "The user declined this connection in Spanner." : $"Spanner refused the connection: {reason}.";
                _connectionEnded = ended;
                throw new BridgeException(reason is null ? "Error: The connection request was declined in Spanner. Commands won't ask again; call get_spanner_tools if the user wants to connect after all." : $"Error: Spanner refused the connection: {reason}");
            }
            string encryptedToken = root.GetProperty("sessionKey").GetString()!;
            // The padding must match what Spanner encrypts with; the key used here is the one
            // whose public half went out with this pending request, since _rsa is replaced only
            // when a new request is written.
            byte[] tokenBytes = _rsa.Decrypt(Convert.FromBase64String(encryptedToken), RSAEncryptionPadding.OaepSHA256);
            _sessionToken = System.Text.Encoding.UTF8.GetString(tokenBytes);
            _connectionEnded = null;

            return _sessionToken;
        }
        finally
        {
            _pairingLock.Release();
        }
    }

    private static async Task<string> WaitForResponseFileAsync(string resFile, string requestFile, CancellationToken ct, IProgress<ProgressNotificationValue>? progress = null, string waitingFor = "Spanner is working on it", bool deleteLateReply = true)
    {
        var timer = Stopwatch.StartNew();
        TimeSpan lastReport = TimeSpan.Zero;
        int tick = 0;
        while (!File.Exists(resFile))
        {
            try
            {
                await Task.Delay(100, ct);
            }
            catch (OperationCanceledException)
            {
                // The request file stays on cancellation; Spanner may still run it, and its reply
                // is cleaned up later.
                if (deleteLateReply) DeleteLateReply(resFile);
                throw;
            }

            // Spanner closing while a request waits would otherwise keep this call open until
            // ReplyTimeout, because nothing else here ever looks at the process. About two
            // seconds apart, so the check never slows a command whose answer is quick.
            if (++tick % 20 == 0 && !File.Exists(resFile) && !IsSpannerRunning())
            {
                TryDelete(requestFile);
                throw new BridgeException("Error: Spanner closed before replying. Ask the user to reopen Spanner, then try again.");
            }

            // The clients we know of let a long-running call show progress, and treat
            // progress as a keep-alive: a command that is legitimately still working is
            // one that keeps saying so.
            if (progress is not null && timer.Elapsed - lastReport >= ProgressInterval)
            {
                lastReport = timer.Elapsed;
                progress.Report(new ProgressNotificationValue
                {
                    Progress = (float)timer.Elapsed.TotalSeconds,
                    Total = (float)ReplyTimeout.TotalSeconds,
                    Message = $"{waitingFor}: {(int)timer.Elapsed.TotalSeconds}s"
                });
            }

            // Re-checked so a reply arriving during this iteration is read rather than thrown away
            // as timed out.
            if (!File.Exists(resFile) && timer.Elapsed >= ReplyTimeout)
            {
                TryDelete(requestFile);
                // Still no reply after the whole timeout: a reply that comes later is removed
                // rather than left in the folder.
                if (deleteLateReply) DeleteLateReply(resFile);
                throw new BridgeException($"Error: Spanner did not reply within {Describe(ReplyTimeout)}. If it was still busy (or stopped at a debugger break) it may yet finish the command, but its reply won't come back here: check Spanner before retrying. A longer wait can be set with the bridge's --timeout <seconds> argument or the SPANNER_MCP_TIMEOUT environment variable.");
            }
        }

        // The first read can meet a file Spanner is still writing or holding locked: a few
        // short retries smooth that over.
        await Task.Delay(50, ct);
        // Five tries 50 ms apart; after that the IOException is not a BridgeException and is not
        // turned into a text reply by the tools.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                string text = await File.ReadAllTextAsync(resFile, ct);
                // Deleted as soon as read, so each reply is consumed exactly once; on a read or
                // delete IOException the loop retries.
                File.Delete(resFile);
                return text;
            }
            catch (IOException)
            {
                await Task.Delay(50, ct);
            }
        }

        throw new IOException("Could not read response file: " + Path.GetFileName(resFile));
    }
}
