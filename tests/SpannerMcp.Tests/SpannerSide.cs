/*
 * Plays Spanner's part for the tests. A background loop polls the folder every 50 ms and
 * HandleAsync answers each request file it finds. Pairing stores a fresh key per client pid in
 * sessions. SYSTEM and COMMAND get real answers only when their token equals the stored key. The
 * test thread steers replies through Approve, RefusalMessage, Silent and Run, reads Pairings, and
 * can call Forget. Dispose cancels the loop and waits up to two seconds.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SpannerMcp.Tests;

/// <summary>
/// Spanner's side of the folder protocol, played as AIObjects.ProcessMcpFileAsync plays it: each
/// request file is read and deleted, the reply goes to its respondTo file in the same folder
/// (written as .tmp, then moved), pairing encrypts a fresh session key with the client's RSA
/// public key (OAEP SHA-256), and SYSTEM and COMMAND need the pid and token of a paired client.
/// </summary>
sealed class SpannerSide : IDisposable
{
    readonly string folder;
    readonly CancellationTokenSource stop = new();
    readonly Task loop;
    /// <summary>
    /// This maps a client pid to its session key. It is concurrent because Forget runs on the test
    /// thread while the loop reads it.
    /// </summary>
    readonly ConcurrentDictionary<int, string> sessions = new();

    public bool Approve { get; set; } = true;
    public string? RefusalMessage { get; set; }
    /// <summary>
    /// While Silent is true, request files stay in the folder unread, so the bridge waits for a
    /// reply.
    /// </summary>
    public bool Silent { get; set; }
    public Func<string, JsonElement, string> Run { get; set; } = (command, _) => $"ran {command}";
    /// <summary>
    /// Pairings is a field rather than a property so Interlocked.Increment can take it by ref.
    /// </summary>
    public int Pairings;

    public SpannerSide(string folder)
    {
        this.folder = folder;
        Directory.CreateDirectory(folder);
        // The loop starts in the constructor, so creating the object is enough for requests to be
        // answered.
        loop = Task.Run(WatchAsync);
    }

    // A restarted Spanner knows no session.
    public void Forget() => sessions.Clear();

    async Task WatchAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            // Only .json files are listed, so the .tmp files this class writes before renaming are
            // never picked up.
            foreach (string file in Directory.GetFiles(folder, "*.json"))
            {
                string name = Path.GetFileName(file);
                // pair_res_ files share the pair_ prefix but are replies meant for the bridge, so
                // they are excluded along with res_ files.
                if (!Silent && (name.StartsWith("cmd_") || (name.StartsWith("pair_") && !name.StartsWith("pair_res_"))))
                    await HandleAsync(file);
            }
            // Cancelling the delay throws. The exception is caught so the loop ends through its
            // while condition.
            try { await Task.Delay(50, stop.Token); } catch (OperationCanceledException) { }
        }
    }

    async Task HandleAsync(string file)
    {
        string contents = await File.ReadAllTextAsync(file);
        // Deleting right after reading means the next poll cannot handle the same request twice.
        File.Delete(file);
        using var doc = JsonDocument.Parse(contents);
        JsonElement root = doc.RootElement;
        string respondTo = root.GetProperty("respondTo").GetString()!;
        string name = Path.GetFileName(respondTo);
        // respondTo must be a res_ or pair_res_ .json file directly in the folder. Otherwise the
        // throw ends WatchAsync, and no later request is answered.
        if (Path.GetDirectoryName(Path.GetFullPath(respondTo)) != Path.GetFullPath(folder) || !(name.StartsWith("res_") || name.StartsWith("pair_res_")) || !name.EndsWith(".json"))
            throw new InvalidOperationException("respondTo is not a reply file in the folder: " + respondTo);
        string id = root.GetProperty("id").GetString()!;
        int pid = root.GetProperty("pid").GetInt32();
        string? token = root.TryGetProperty("token", out var t) ? t.GetString() : null;
        // paired is false when the token is missing, when the pid has no session, or after Forget
        // has cleared the sessions.
        bool paired = token != null && sessions.TryGetValue(pid, out var key) && key == token;

        object reply;
        switch (root.GetProperty("type").GetString())
        {
            case "PAIR_REQUEST":
                // Every pairing request is counted, including refused ones.
                Interlocked.Increment(ref Pairings);
                if (!Approve)
                {
                    // When RefusalMessage is null, the refusal carries no errorMessage.
                    reply = RefusalMessage == null ? new { pairingApproved = false } : new { pairingApproved = false, errorMessage = RefusalMessage };
                    break;
                }
                string sessionKey = Guid.NewGuid().ToString("N");
                // The key is 32 hex characters and is stored in clear. The client gets it only
                // encrypted under its PKCS#1 RSA public key, and must send the decrypted key back
                // as its token.
                sessions[pid] = sessionKey;
                using (var rsa = RSA.Create())
                {
                    rsa.ImportRSAPublicKey(Convert.FromBase64String(root.GetProperty("publicKey").GetString()!), out _);
                    reply = new { pairingApproved = true, sessionKey = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(sessionKey), RSAEncryptionPadding.OaepSHA256)) };
                }
                break;
            case "SYSTEM":
                reply = paired
                    ? new { systemInstructions = "You are connected to Spanner.", tools = new[] { new { Name = "GetPlanograms", Toolset = "Planograms", Description = "Lists the planograms." } }, totalDocuments = 0 }
                    : new { error = "MCP process not recognised by Spanner." };
                break;
            case "COMMAND":
                if (!paired) { reply = new { error = "MCP process not recognised by Spanner." }; break; }
                string command = root.GetProperty("command").GetString()!;
                string raw = root.GetProperty("parameters").GetString()!;
                // Blank parameters are treated as an empty object.
                using (var parameters = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw))
                    reply = new { id, command, result = Run(command, parameters.RootElement) };
                break;
            default:
                reply = new { error = "Unknown type." };
                break;
        }
        // [..^5] removes ".json", so res_x.json is first written as res_x.tmp. The move with
        // overwrite means the bridge never reads a half-written reply.
        string tmp = respondTo[..^5] + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(reply));
        File.Move(tmp, respondTo, overwrite: true);
    }

    public void Dispose()
    {
        stop.Cancel();
        // The catch absorbs the exception Wait rethrows if the loop ended by throwing.
        try { loop.Wait(2000); } catch { }
    }
}
