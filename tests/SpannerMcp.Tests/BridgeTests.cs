/*
 * Starts the bridge under dotnet as a child process and talks MCP with it over stdin and stdout.
 * XDG_DATA_HOME and LOCALAPPDATA point at a fresh temporary folder, so the bridge exchanges
 * request and reply files inside it. The running Spanner is a copy of /bin/sleep with that name,
 * and SpannerSide answers the files in Folder. Each test drives the bridge only through tool
 * calls, then checks the returned text, the pairings SpannerSide counted, or the files left
 * behind. DisposeAsync tears all of this down in order.
 */
using System.Diagnostics;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace SpannerMcp.Tests;

/// <summary>
/// Runs the real bridge as an AI assistant does, over MCP on its stdio, against a folder of its
/// own (LocalApplicationData points there) and a process named Spanner in the same session.
/// </summary>
public sealed class BridgeTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own empty
    /// home and no test sees another test's files.
    /// </summary>
    readonly string home = Directory.CreateTempSubdirectory("spanner-mcp-").FullName;
    Process? spanner;
    McpClient? client;
    SpannerSide? side;

    /// <summary>
    /// This is the folder SpannerSide watches. It is the folder the bridge uses only because
    /// StartAsync points both environment variables at home.
    /// </summary>
    string Folder => Path.Combine(home, "Spanner", "Automation");

    public Task InitializeAsync() => Task.CompletedTask;

    async Task<McpClient> StartAsync(bool spannerRunning = true, int timeoutSeconds = 30)
    {
        // With spannerRunning false, no process named Spanner exists at all, which is the case
        // SpannerNotRunningIsReported checks.
        if (spannerRunning)
        {
            // A copy of sleep under the name the bridge looks for.
            string exe = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "bin")).FullName, "Spanner");
            File.Copy("/bin/sleep", exe);
            // Only the owner gets read and execute, which is enough for Process.Start. The
            // argument 600 keeps sleep alive for ten minutes, until a test or DisposeAsync kills
            // it.
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            spanner = Process.Start(exe, "600");
        }
        // BaseDirectory ends with a separator. Without the trim, GetDirectoryName would return the
        // same directory instead of its parent.
        string bin = AppContext.BaseDirectory.TrimEnd('/');
        string config = Path.GetFileName(Path.GetDirectoryName(bin))!;
        // For example, bin /repo/tests/SpannerMcp.Tests/bin/Debug/net10.0 gives config Debug. Five
        // levels up is /repo, so the bridge path is
        // /repo/SpannerMcp/bin/Debug/net10.0/Spanner.McpBridge.dll.
        string bridge = Path.GetFullPath(Path.Combine(bin, "../../../../../SpannerMcp/bin", config, "net10.0/Spanner.McpBridge.dll"));
        var transport = new StdioClientTransport(new StdioClientTransportOptions
        {
            Command = "dotnet",
            Arguments = [bridge, "--client", "Test Agent", "--timeout", timeoutSeconds.ToString()],
            EnvironmentVariables = new Dictionary<string, string?> { ["XDG_DATA_HOME"] = home, ["LOCALAPPDATA"] = home },
        });
        // The client is also kept in the field so DisposeAsync can shut the bridge down.
        client = await McpClient.CreateAsync(transport);
        return client;
    }

    /// <summary>
    /// Side() creates the watcher lazily, once per test. Tests call it before the first tool call
    /// that needs a reply, and afterwards read the side field directly, which is non-null only
    /// after that call.
    /// </summary>
    SpannerSide Side() => side ??= new SpannerSide(Folder);

    static async Task<List<ContentBlock>> CallAsync(McpClient client, string tool, Dictionary<string, object?>? arguments = null)
        => (await client.CallToolAsync(tool, arguments ?? new())).Content.ToList();

    static string Text(List<ContentBlock> blocks) => string.Join("\n", blocks.OfType<TextContentBlock>().Select(b => b.Text));

    /// <summary>
    /// parametersJson is passed as a string rather than an object, so a test can send text that is
    /// not JSON.
    /// </summary>
    static Dictionary<string, object?> Command(string name, string parametersJson) => new() { ["commandName"] = name, ["parametersJson"] = parametersJson };

    [Fact]
    public async Task GetSpannerToolsPairsAndReturnsSpannersSystemReply()
    {
        var mcp = await StartAsync();
        Side();
        var tools = await mcp.ListToolsAsync();
        // The names are sorted so the assertion does not depend on the order in which tools are
        // listed.
        Assert.Equal(["execute_spanner_command", "get_spanner_tools"], tools.Select(t => t.Name).Order());

        string reply = Text(await CallAsync(mcp, "get_spanner_tools"));

        using var doc = JsonDocument.Parse(reply);
        Assert.Equal("You are connected to Spanner.", doc.RootElement.GetProperty("systemInstructions").GetString());
        Assert.Equal("GetPlanograms", doc.RootElement.GetProperty("tools")[0].GetProperty("Name").GetString());
        // A single pairing shows that get_spanner_tools paired on its own before asking for the
        // system reply.
        Assert.Equal(1, side!.Pairings);
    }

    [Fact]
    public async Task ExecuteSpannerCommandReturnsTheResultAsTextAndImages()
    {
        var mcp = await StartAsync();
        // For GetImage, the result carries one image marker between two lines of text. The
        // expected split is four blocks: the text before it, a "loaded" note built from the
        // marker's third and fourth fields, the image itself, and the text after it.
        Side().Run = (command, parameters) => command == "GetImage"
            ? $"Front of {parameters.GetProperty("Name").GetString()}:\n[MCP_IMAGE:image/png:plan:Front:iVBORw0KGgo=]\nDone"
            : $"ran {command} with {parameters.GetProperty("Name").GetString()}";

        string plain = Text(await CallAsync(mcp, "execute_spanner_command", Command("GetPlanograms", "{\"Name\":\"Bay 1\"}")));
        var blocks = await CallAsync(mcp, "execute_spanner_command", Command("GetImage", "{\"Name\":\"Bay 1\"}"));

        // A result without a marker comes back as one JSON text whose result property holds Run's
        // output.
        using (var doc = JsonDocument.Parse(plain))
            Assert.Equal("ran GetPlanograms with Bay 1", doc.RootElement.GetProperty("result").GetString());
        Assert.Equal(4, blocks.Count);
        Assert.Equal("Front of Bay 1:", ((TextContentBlock)blocks[0]).Text);
        Assert.Equal("Image 'Front' (plan) loaded.", ((TextContentBlock)blocks[1]).Text);
        var image = (ImageContentBlock)blocks[2];
        Assert.Equal("image/png", image.MimeType);
        // The image data holds the same base64 text that appeared in the marker.
        Assert.Equal("iVBORw0KGgo=", System.Text.Encoding.UTF8.GetString(image.Data.Span));
        Assert.Equal("Done", ((TextContentBlock)blocks[3]).Text);
    }

    [Fact]
    public async Task ParametersThatAreNotJsonAreRefusedBeforeAnythingIsSent()
    {
        var mcp = await StartAsync();
        Side();

        string reply = Text(await CallAsync(mcp, "execute_spanner_command", Command("GetPlanograms", "{Name: ")));

        Assert.StartsWith("Error: parametersJson is not valid JSON", reply);
        // Zero pairings shows the malformed JSON was refused before the bridge began pairing.
        Assert.Equal(0, side!.Pairings);
    }

    [Fact]
    public async Task SpannerNotRunningIsReported()
    {
        var mcp = await StartAsync(spannerRunning: false);

        // No SpannerSide is created here, so these replies come from the bridge's own check for
        // the process.
        Assert.StartsWith("Error: Spanner is not running.", Text(await CallAsync(mcp, "get_spanner_tools")));
        Assert.StartsWith("Error: Spanner is not running.", Text(await CallAsync(mcp, "execute_spanner_command", Command("GetPlanograms", "{}"))));
    }

    [Fact]
    public async Task ARefusedPairingEndsTheConnectionWithSpannersReason()
    {
        var mcp = await StartAsync();
        // Side() both returns the watcher and assigns the field, so side is set on the next line.
        Side().Approve = false;
        side.RefusalMessage = "Invalid process ID";

        string refused = Text(await CallAsync(mcp, "get_spanner_tools"));
        string command = Text(await CallAsync(mcp, "execute_spanner_command", Command("GetPlanograms", "{}")));

        Assert.Equal("Error: Spanner refused the connection: Invalid process ID", refused);
        // The command does not ask the user again.
        Assert.StartsWith("Error: Spanner refused the connection: Invalid process ID. Nothing was run.", command);
        // One pairing shows that the refusal was remembered and the command did not trigger a
        // second pairing request.
        Assert.Equal(1, side.Pairings);
    }

    [Fact]
    public async Task ATokenSpannerNoLongerKnowsEndsTheConnectionUntilGetSpannerToolsPairsAgain()
    {
        var mcp = await StartAsync();
        Side();
        await CallAsync(mcp, "get_spanner_tools");
        // Forget clears every session. The bridge's token then no longer matches, and SYSTEM and
        // COMMAND get the "not recognised" error.
        side!.Forget();

        string ended = Text(await CallAsync(mcp, "execute_spanner_command", Command("GetPlanograms", "{}")));
        string again = Text(await CallAsync(mcp, "get_spanner_tools"));
        string works = Text(await CallAsync(mcp, "execute_spanner_command", Command("GetPlanograms", "{}")));

        Assert.StartsWith("Error: Spanner no longer recognises this connection", ended);
        Assert.Contains("You are connected to Spanner.", again);
        Assert.Contains("ran GetPlanograms", works);
        // The first get_spanner_tools and the second one each paired once. The failed command did
        // not pair.
        Assert.Equal(2, side.Pairings);
    }

    [Fact]
    public async Task NoReplyWithinTheTimeoutIsReportedAndTheRequestWithdrawn()
    {
        // A two-second timeout keeps the test short and fixes the number that appears in the
        // expected message.
        var mcp = await StartAsync(timeoutSeconds: 2);
        Side();
        await CallAsync(mcp, "get_spanner_tools");
        // Silent is turned on only after pairing, so the command's request file is never read.
        side!.Silent = true;

        string reply = Text(await CallAsync(mcp, "execute_spanner_command", Command("GetPlanograms", "{}")));

        Assert.StartsWith("Error: Spanner did not reply within 2 seconds.", reply);
        // No cmd_ file remains, so the bridge removed its own request after giving up.
        Assert.Empty(Directory.GetFiles(Folder, "cmd_*"));
    }

    [Fact]
    public async Task SpannerClosingWhileACommandWaitsIsReportedAndTheRequestWithdrawn()
    {
        var mcp = await StartAsync();
        Side();
        await CallAsync(mcp, "get_spanner_tools");
        side!.Silent = true;

        // The call is not awaited yet, so Spanner can be killed while the bridge waits. The
        // half-second delay gives the bridge time to write its request.
        var call = CallAsync(mcp, "execute_spanner_command", Command("GetPlanograms", "{}"));
        await Task.Delay(500);
        spanner!.Kill();
        spanner.WaitForExit();

        Assert.StartsWith("Error: Spanner closed before replying.", Text(await call));
        Assert.Empty(Directory.GetFiles(Folder, "cmd_*"));
    }

    [Fact]
    public async Task StaleFilesAreSweptAtStart()
    {
        Directory.CreateDirectory(Folder);
        string[] stale = ["cmd_old.json", "res_old.json", "pair_old.tmp", "pair_res_old.json"];
        string[] kept = ["cmd_new.json", "res_old.txt"];
        foreach (string name in stale.Concat(kept))
            File.WriteAllText(Path.Combine(Folder, name), "{}");
        // res_old.txt is aged like the stale files yet expected to stay. cmd_new.json has a swept
        // name but is recent. Together they show that both the name and the age decide what is
        // swept.
        foreach (string name in stale.Append("res_old.txt"))
            File.SetLastWriteTime(Path.Combine(Folder, name), DateTime.Now.AddDays(-2));

        // The assertion follows right after connecting, so the sweep must be finished by the time
        // StartAsync returns.
        await StartAsync();

        Assert.Equal(kept.Order(), Directory.GetFiles(Folder).Select(Path.GetFileName).Order()!);
    }

    public async Task DisposeAsync()
    {
        // The watcher stops first so nothing writes into home while it is deleted. The fake
        // Spanner is killed only if a test has not already killed it.
        side?.Dispose();
        if (client != null) await client.DisposeAsync();
        if (spanner != null) { if (!spanner.HasExited) spanner.Kill(); spanner.Dispose(); }
        Directory.Delete(home, true);
    }
}
