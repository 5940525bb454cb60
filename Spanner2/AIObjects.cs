/*
 * Links the desktop app to AI services in three ways. The first is a long-lived streaming relay
 * that receives tool calls for a cloud MCP session. The second is a file exchange in the local
 * Automation folder, where paired local MCP clients drop pairing, system and command requests. The
 * third is the chat panel's streaming turn loop. All three resolve a tool name by reflection on
 * AiTools and run it through AiTools.ExecuteTool, on the WPF dispatcher when the method carries
 * RequiresUIThreadAttribute and on the thread pool otherwise. Shared state lives on the object
 * returned by SpannerApp: MCP sessions, the chat thread id, the chat log, the UI message list and
 * several cancellation sources. The remaining methods fetch model lists and credits, and record
 * credit use in a local SQLite log that can be copied to a database in a network folder.
 */
using Microsoft.Data.Sqlite;
using Spanner2.Properties;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Spanner2
{
    /// <summary>
    /// Static holder for the MCP relay, the local MCP file exchange, the chat stream, model
    /// selection and usage logging; it keeps almost no state of its own beyond the counters,
    /// watcher and cancellation source declared below.
    /// </summary>
    public static class AIObjects
    {
        /// <summary>
        /// Read afresh on every access, so each member works against whatever MainWindow.SharedApp
        /// returns at the moment of the call, not a value captured earlier.
        /// </summary>
        public static AppObj SpannerApp => MainWindow.SharedApp;

        /// <summary>
        /// Number of MCP tools currently running; it is only changed inside dispatcher callbacks,
        /// and when it falls back to zero the AI tooltip is scheduled to close.
        /// </summary>
        private static int mcpCommandsRunning;

        //Live MCP functions
        //----------------------------------------------------------------------------------------------------
        public static async Task RunCloudMcpRelayListenerAsync(string sessionKey, CancellationToken token)
        {
            // Keeps one streaming relay connection open for sessionKey: each data line is a tool
            // call that is run locally and whose result is posted back. It reconnects with backoff
            // after transient failures and ends when the token is cancelled, the session idles too
            // long, or the server answers with a status that is not retried.
            DateTime sessionStartTime = DateTime.Now; //Undo lookups are limited to changes made before this session started

            //This function is a constant looper on its own thread - Note this is linked to process instances not documents, the spanner main window
            //can call different documents during its runtime so a lot of actions require extra attention - When any direct control with the desktop instances
            //is invoked the main window must be asked to do it via the dispatcher.

            bool inCsLoop = false;
            // Consecutive failure count, reset to zero on each successful connect and used as the
            // exponent of the backoff delay below.
            int iCsRecon = 0;
            // Stays null while the loop should keep reconnecting; once set it ends the outer loop
            // and is shown to the user after teardown.
            string stopReason = null;
            // Outer loop: one pass per connection attempt; the inner loop below reads one
            // connected stream until it ends or fails.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // cloudMcpTime holds the time of the last real activity; if nothing has
                    // happened for longer than AiCloudTimeMinsOut minutes the session is ended
                    // before another connection is attempted.
                    if ((AIObjects.SpannerApp.cloudMcpTime != null && (DateTime.Now - AIObjects.SpannerApp.cloudMcpTime) > TimeSpan.FromMinutes(Settings.Default.AiCloudTimeMinsOut)))
                    {
                        stopReason = $"{SpannerLanguage.Cloud} MCP {SpannerLanguage.Session} {SpannerLanguage.Expired} ({Settings.Default.AiCloudTimeMinsOut} min)";
                        break;
                    }

                    var httpClient = App.AiWebClient;
                    // Form fields sent on every connect; merch-rules carries the text of the
                    // selected rule only when settings hold at least one rule, and expiry
                    // rearranges the yyyymmdd licence number as day, month and year minus 2000
                    // before passing it to En.
                    var validationCheck = new Dictionary<string, string>
                    {
                        { "installation", AIObjects.SpannerApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(AIObjects.SpannerApp.installationNo1 * AIObjects.SpannerApp.installationNo2)).Replace("=", string.Empty)) },
                        { "orgGuid", ToolkitFunctions.En(ToolkitFunctions.Guid2Name(Settings.Default.guid), true, Settings.Default.guid) },
                        { "guidSE8", ToolkitFunctions.SE8(Settings.Default.guid, true) },
                        { "session", sessionKey },
                        { "merch-rules", Settings.Default.AIMerchandisingRules.Count > 0 ? AIObjects.SpannerApp.AIMerchandisingRules[AIObjects.SpannerApp.SelectedAIRuleIndex].String2 : string.Empty},
                        { "expiry",  ToolkitFunctions.En((AIObjects.SpannerApp.licenceYYYYmmDD % 100).ToString("D2") + ((AIObjects.SpannerApp.licenceYYYYmmDD / 100) % 100).ToString("D2") + (AIObjects.SpannerApp.licenceYYYYmmDD / 10000 - 2000).ToString(CultureInfo.InvariantCulture), true, Settings.Default.guid) }
                    };
                    // The request is rebuilt on every pass because an HttpRequestMessage cannot be
                    // sent twice.
                    using var request = new HttpRequestMessage(HttpMethod.Post, $"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-desktop-relay-stream") { Content = new FormUrlEncodedContent(validationCheck) };
                    // ResponseHeadersRead makes SendAsync return once headers arrive, so the body
                    // can be read as an open stream line by line instead of being buffered to
                    // completion.
                    using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);

                    if (response.IsSuccessStatusCode)
                    {
                        // A successful connect resets the backoff, so the next drop starts again
                        // from a one-second wait.
                        iCsRecon = 0;

                        //Notification if Spanner has just connected to the server
                        if (!inCsLoop)
                        {
                            // Words joined with spaces into the connection popup text, built from
                            // the language strings so it follows the current UI language.
                            var msg = new List<string> { SpannerLanguage.Connection, SpannerLanguage.Exists, SpannerLanguage.with, SpannerLanguage.Session, SpannerLanguage.ID + ":", sessionKey, "\r\n", SpannerLanguage.Use, SpannerLanguage.Session, SpannerLanguage.ID, SpannerLanguage.to, SpannerLanguage.Connect, SpannerLanguage.to, "MCP", SpannerLanguage.AI, SpannerLanguage.Agent };

                            //Directly invoke the Spanner process to give a pop-up whilst avoiding any instance errors (hence dispatchers)
                            _ = Task.Run(() => { Application.Current.Dispatcher.BeginInvoke(new Action(() => { AIObjects.SpannerApp.CloudKey = sessionKey; MessageBox.Show(String.Join(" ", msg)); })); });
                            // Set only after the first successful connect, so later reconnects
                            // inside the same listener run show no further popups.
                            inCsLoop = true;
                        }

                        using var responseStream = await response.Content.ReadAsStreamAsync(token);
                        using var reader = new StreamReader(responseStream);

                        while (!token.IsCancellationRequested)
                        {
                            string? line;
                            // A fresh linked source per line gives each read its own 45-second
                            // limit while still honouring the listener's token.
                            using (var readTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                            {
                                //No activity for this long means the stream is stalled
                                readTimeoutCts.CancelAfter(TimeSpan.FromSeconds(45));
                                // If the limit fires, ReadLineAsync throws
                                // OperationCanceledException with the listener token uncancelled;
                                // the outer filter does not match, so the general catch counts a
                                // failure and the loop reconnects after backoff.
                                line = await reader.ReadLineAsync(readTimeoutCts.Token);
                            }

                            // Null means the server closed the stream; leaving the inner loop with
                            // iCsRecon at zero waits Math.Pow(2, 0) = 1 second before
                            // reconnecting.
                            if (line is null)
                                break;

                            if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data: "))
                            {
                                //Lines not starting with 'data: ' are server keep-alives, they do not count as activity
                                if (AIObjects.SpannerApp.cloudMcpTime != null && (DateTime.Now - AIObjects.SpannerApp.cloudMcpTime) > TimeSpan.FromMinutes(Settings.Default.AiCloudTimeMinsOut))
                                {
                                    // Breaking here only leaves the inner read loop; the non-null
                                    // stopReason then ends the outer loop as well.
                                    stopReason = $"{SpannerLanguage.Cloud} MCP {SpannerLanguage.Session} {SpannerLanguage.Expired} ({Settings.Default.AiCloudTimeMinsOut} min)";
                                    break;
                                }

                                // Non-data lines are skipped without touching cloudMcpTime, so
                                // only real tool calls keep the session alive.
                                continue;
                            }

                            // A data line is a tool call, so it resets the idle clock before any
                            // parsing is done.
                            AIObjects.SpannerApp.cloudMcpTime = DateTime.Now;

                            var json = line.Substring("data: ".Length);

                            // A malformed line throws JsonException, which drops this connection
                            // and counts as a failure in the outer catch.
                            using var doc = JsonDocument.Parse(json);
                            var root = doc.RootElement;

                            // Property names are accepted in either PascalCase or camelCase; if
                            // neither form exists GetProperty throws and the connection is
                            // restarted.
                            var callId = root.TryGetProperty("CallId", out var cId) ? cId : root.GetProperty("callId");
                            var command = (root.TryGetProperty("ToolName", out var cmd) ? cmd : root.GetProperty("toolName")).GetString();
                            // Clone detaches the arguments from doc, which is disposed at the end
                            // of this loop pass.
                            var argumentsElement = (root.TryGetProperty("Arguments", out var args) ? args : root.GetProperty("arguments")).Clone();

                            // Arguments may arrive as a JSON string holding JSON text, which is
                            // parsed again, with an empty string becoming {}; a null or missing
                            // value also becomes {}.
                            if (argumentsElement.ValueKind == JsonValueKind.String)
                                argumentsElement = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsElement.GetString()) ? "{}" : argumentsElement.GetString()).RootElement.Clone();
                            else if (argumentsElement.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                                argumentsElement = JsonDocument.Parse("{}").RootElement.Clone();

                            // Exact-case lookup first, then the first public method whose name
                            // matches ignoring case.
                            var method = typeof(AiTools).GetMethod(command) ?? typeof(AiTools).GetMethods().FirstOrDefault(m => string.Equals(m.Name, command, StringComparison.OrdinalIgnoreCase));

                            string res;
                            // An unknown tool name is answered with a message rather than an
                            // exception, so the stream stays open.
                            if (method == null)
                                res = $"Command {command} not found.";
                            else
                            {
                                // The attribute decides whether the tool runs on the dispatcher or
                                // on the thread pool.
                                var requiresUi = method.GetCustomAttribute<AiTools.RequiresUIThreadAttribute>() != null;
                                var additional = (object?)null;
                                // Some tools get extra context through additional; any other tool
                                // gets null.
                                switch (method.Name)
                                {
                                    case nameof(AiTools.UndoLast):
                                    case nameof(AiTools.GetAvailableUndos):
                                        // Sorting newest first and taking the first entry at or
                                        // before sessionStartTime yields the newest undo that
                                        // predates the session, or null when no document is
                                        // selected or none qualifies.
                                        additional = AIObjects.SpannerApp.SelectedDocument?.Undos.OrderByDescending(u => u.doingTime).FirstOrDefault(u => u.doingTime <= sessionStartTime);
                                        break;

                                    case nameof(AiTools.GetImageFile):
                                    case nameof(AiTools.Get2dPlanogramImage):
                                    case nameof(AiTools.GetPDFData):
                                        // Image and PDF tools receive the marker string "mcp" as
                                        // their additional value.
                                        additional = "mcp";
                                        break;
                                }

                                // Awaited so the tooltip line is on screen before the tool starts;
                                // the returned entry text identifies that line when the tool
                                // finishes.
                                var waitingMessage = await McpCommandStartingAsync(command);
                                DateTime start = DateTime.Now;
                                try
                                {
                                    // UI-thread tools receive the server's callId, pool tools an
                                    // empty call id; the token passed to Task.Run only prevents a
                                    // start that has not yet happened.
                                    res = requiresUi
                                        ? await Application.Current.Dispatcher.InvokeAsync(() => AiTools.ExecuteTool(command, argumentsElement, method, additional, callId.GetString()))
                                        : await Task.Run(() => AiTools.ExecuteTool(command, argumentsElement, method, additional, ""), token);
                                }
                                finally
                                {
                                    // In finally so the running count and tooltip line are updated
                                    // even when the tool throws; the exception still reaches the
                                    // outer catch, which counts it as a failure and reconnects.
                                    McpCommandFinished(waitingMessage, start);
                                }
                            }

                            // Touched again after the tool so a long-running tool is not counted
                            // as idle time.
                            AIObjects.SpannerApp.cloudMcpTime = DateTime.Now;

                            //Send results
                            var result = new StringContent(JsonSerializer.Serialize(new { callId = callId.GetString(), result = res }), Encoding.UTF8, "application/json");
                            
                            // The result post has its own 30-second limit; any failure is
                            // swallowed unless the listener itself is being cancelled, so one lost
                            // result does not drop the stream.
                            try
                            {
                                using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                                sendCts.CancelAfter(TimeSpan.FromSeconds(30));
                                await httpClient.PostAsync($"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-desktop-relay-result", result, sendCts.Token);
                            }
                            catch (Exception) when (!token.IsCancellationRequested) { }
                        }
                    }
                    else if (response.StatusCode is System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests or System.Net.HttpStatusCode.BadGateway or System.Net.HttpStatusCode.ServiceUnavailable or System.Net.HttpStatusCode.GatewayTimeout)
                        iCsRecon++;
                    else
                    {
                        // Any other status, such as an auth or not-found reply, is treated as
                        // final and ends the listener instead of retrying.
                        stopReason = $"{SpannerLanguage.Connection} {SpannerLanguage.Error} ({(int)response.StatusCode})";
                        break;
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) {break;}
                catch (Exception) { iCsRecon++; }

                // Checked after both the success and failure paths so that neither cancellation
                // nor a stop reason waits through a backoff delay.
                if (token.IsCancellationRequested || stopReason is not null) break;

                //If the disconnection is intermittent then back off exponentially with a 1 minute ceiling to save load on both ends.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(60, Math.Pow(2, iCsRecon))), token); } catch (OperationCanceledException) { break; }
            }
            //We are now here if the session expired, the server refused the connection or the token was cancelled.
            if(stopReason != null)
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Shared state is only torn down when cloudMcpCts is still the source that
                    // produced this token; if a newer session has replaced it, that session's
                    // state is left alone and only the message is shown.
                    if (AIObjects.SpannerApp.cloudMcpCts != null && AIObjects.SpannerApp.cloudMcpCts.Token == token)
                    {
                        // Cancelling and disposing the source, then clearing the key and activity
                        // time, returns the app to the not-connected state.
                        AIObjects.SpannerApp.cloudMcpCts.Cancel();
                        AIObjects.SpannerApp.cloudMcpCts.Dispose();
                        AIObjects.SpannerApp.cloudMcpCts=null;
                        AIObjects.SpannerApp.CloudKey = null;
                        AIObjects.SpannerApp.cloudMcpTime = null;
                        // Raises the change notice so anything bound to IsCloudMcpConnected
                        // refreshes.
                        AIObjects.SpannerApp.CallPropertyChanged(nameof(AIObjects.SpannerApp.IsCloudMcpConnected));
                    }
                    // Shown for expiry and refused connections; a plain cancellation leaves
                    // stopReason null and shows nothing.
                    MessageBox.Show(stopReason);
                });

        }

        /// <summary>
        /// Handles one request file from the Automation folder. It reads and deletes the file,
        /// checks where the reply may go, then acts on its type: PAIR_REQUEST asks the user and
        /// hands out an RSA-encrypted session key, SYSTEM returns instructions and the tool list,
        /// and COMMAND runs a tool for a paired process. Any exception is written to a timestamped
        /// log file and, when a reply path is known and nothing has been written yet, returned to
        /// the client as an error reply.
        /// </summary>
        public static async Task ProcessMcpFileAsync(string fullPath)
        {
            // Stays null until respondTo has passed its checks, so failures before that point
            // produce a log file but no reply.
            string? resFile = null;
            // Set after any successful reply so the catch block never writes a second one over it.
            var responded = false;

            // Every reply goes through this helper so responded is kept in step with what was
            // actually written.
            async Task RespondAsync(object payload)
            {
                await WriteMcpResponseAsync(resFile!, payload);
                responded = true;
            }

            try
            {
                // Brief retry in case the client hasn't finished flushing the file yet.
                string? contents = null;
                // Up to five reads 50 ms apart, about a quarter of a second in all; if every read
                // fails, contents stays null and the request is dropped below.
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    // A missing file means another handler already read and deleted it, so this
                    // call ends quietly.
                    if (!File.Exists(fullPath))
                        return;

                    // Deleting right after reading means a second watcher event for the same path
                    // finds no file and exits at the check above.
                    try { contents = await File.ReadAllTextAsync(fullPath); File.Delete(fullPath); break; }
                    catch (IOException) { await Task.Delay(50); }
                }

                // Without contents there is no respondTo to answer, so nothing is written.
                if (string.IsNullOrEmpty(contents))
                    return;

                // A parse failure lands in the catch block with resFile still null, so it is
                // logged but not answered.
                using var doc = JsonDocument.Parse(contents);
                var root = doc.RootElement;
                // The folder holding the request file is the exchange directory that the reply
                // must also live in.
                var dir = Path.GetDirectoryName(fullPath)!;

                // Constrained response path: the client may only ask for a reply file inside its own MCP exchange directory.
                // Never trust the path for reads, runs, or anything else.
                var respondTo = root.TryGetProperty("respondTo", out var rt) && rt.ValueKind == JsonValueKind.String ? rt.GetString() : null;
                // With no reply path there is nowhere to answer, so the request is dropped without
                // a log entry.
                if (string.IsNullOrWhiteSpace(respondTo))
                    return;

                var name = Path.GetFileName(respondTo);
                // GetFullPath resolves relative and dotted paths before the directory is compared
                // case-insensitively with the trailing backslashes trimmed; for example
                // "..\other\res_1.json" resolves outside dir and fails.
                var inExchange = string.Equals(Path.GetDirectoryName(Path.GetFullPath(respondTo))?.TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                // Reply names must be res_*.json or pair_res_*.json; the watcher ignores both
                // patterns, so writing a reply never triggers a new request.
                var isReply = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                              && (name.StartsWith("res_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("pair_res_", StringComparison.OrdinalIgnoreCase));
                // The refusal is thrown before resFile is set, so it ends up only in the error
                // log.
                if (!inExchange || !isReply)
                    throw new InvalidOperationException($"MCP request {Path.GetFileName(fullPath)} refused: respondTo '{respondTo}' is not a reply file in {dir}");

                // The reply path is rebuilt from dir and the bare file name instead of using
                // respondTo as given.
                resFile = Path.Combine(dir, name);

                // type, id and pid are required; a missing property throws KeyNotFoundException
                // and a non-numeric pid throws from GetInt32, both handled by the catch block.
                var type = root.GetProperty("type").GetString();
                var id = root.GetProperty("id").GetString()!;
                var pid = root.GetProperty("pid").GetInt32();
                // The session token is optional at parse time; IsPairedMcpProcess rejects a null
                // or empty one.
                var token = root.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String ? tk.GetString() : null;

                if (type == "PAIR_REQUEST")
                {
                    // Both fields are required for pairing; publicKey must be base64 text.
                    var clientName = root.GetProperty("clientName").GetString()!;
                    var publicKey = root.GetProperty("publicKey").GetString()!;

                    //Liveness check on open sessions, in case a client process died mid-session.
                    ClearDownMcpSessions();

                    Process? proc = null;
                    // A pid of zero or less, or one that names no running process, leaves proc
                    // null and the pairing is refused.
                    if (pid > 0)
                    {
                        try { proc = Process.GetProcessById(pid); } catch (ArgumentException) { }
                    }

                    if (proc is null)
                    {
                        await RespondAsync(new { pairingApproved = false, errorMessage = "Invalid process ID" });
                        return;
                    }

                    using (proc)
                    {
                        var pstime = proc.StartTime; //Reading the process start time closes the PID reuse window.

                        // The question is asked on the UI thread, with the main window activated
                        // first so the dialog is not hidden behind other windows.
                        bool allowed = await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            SpannerApp.Main.Activate();
                            return MessageBox.Show($"Allow '{clientName}' to automate Spanner for this session?", "Spanner - AI Agent Connection", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                        });

                        if (!allowed)
                        {
                            await RespondAsync(new { pairingApproved = false });
                            return;
                        }
                        // 32 hex characters with no dashes; a later pairing from the same pid
                        // replaces this entry.
                        var sessionKey = Guid.NewGuid().ToString("N");
                        // The key is stored with the client process start time, which
                        // ClearDownMcpSessions and IsPairedMcpProcess later compare against.
                        SpannerApp.mcpSessions[pid] = (sessionKey, proc.StartTime);

                        //Encrypt the session key with the client's RSA public key so only that client can use it.
                        using var rsa = RSA.Create();
                        // ImportRSAPublicKey expects a PKCS#1 RSAPublicKey blob; any other format
                        // throws, and the catch block answers with an error.
                        rsa.ImportRSAPublicKey(Convert.FromBase64String(publicKey), out _);
                        // OAEP with SHA-256 padding; the client must decrypt with the same padding
                        // to recover the key it sends back as token.
                        var encrypted = rsa.Encrypt(Encoding.UTF8.GetBytes(sessionKey), RSAEncryptionPadding.OaepSHA256);

                        await RespondAsync(new
                        {
                            pairingApproved = true,
                            sessionKey = Convert.ToBase64String(encrypted)
                        });
                    }
                }
                else if (type == "SYSTEM")
                {
                    // SYSTEM is only answered for a paired process with a matching token.
                    if(!IsPairedMcpProcess(pid, token))
                        await RespondAsync(new { error = "MCP process not recognised by Spanner." });

                    else
                    {
                        // Metadata is fetched once and then cached on SpannerApp; later SYSTEM and
                        // COMMAND requests reuse it.
                        if (SpannerApp.aiServiceMetadata == null)
                        {
                            try
                            {
                                if (!await GetSetAPIMetaData())
                                {
                                    await RespondAsync(new { pairingApproved = false, errorMessage = "Failed to load Azure metadata" });
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                await RespondAsync(new { pairingApproved = false, errorMessage = "Failed to load Azure metadata: " + ex.Message });
                                return;
                            }
                        }
                        
                        // Rule text is appended only when settings hold at least one rule, taken
                        // from the entry at SelectedAIRuleIndex.
                        var rulesText = Settings.Default.AIMerchandisingRules.Count > 0 ? $"\n\nMerchandising Rules:\n{SpannerApp.AIMerchandisingRules[SpannerApp.SelectedAIRuleIndex].String2}" : string.Empty;
                        // The assembly version is added so the instructions tell the agent which
                        // build it is driving.
                        var instructions = $"{SpannerApp.aiServiceMetadata.SystemInstructions}{rulesText}\n\nThe user is running Spanner Version: {Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "2.4.1.3"}";

                        // Tools flagged SchemaOnRequest are listed without their input schema; all
                        // others include it as Parameters.
                        await RespondAsync(new
                        {
                            systemInstructions = instructions,
                            tools = SpannerApp.aiServiceMetadata.Tools.Select(t => t.SchemaOnRequest
                                                                                    ? (object)new { t.Name, t.Toolset, t.Description, SchemaOnRequest = true }     // no schema
                                                                                    : new { t.Name, t.Toolset, t.Description, Parameters = t.InputSchema }),
                            activeDocumentId = SpannerApp.SelectedDocument == null ? null : new AiDataTransferModels.DocumentContext(),
                            totalDocuments = SpannerApp.Documents.Count,
                            applicationContext = new AiDataTransferModels.ApplicationContext()
                        });
                    }
                }
                else if (type == "COMMAND")
                {
                    // Commands run only for a paired process with a matching session token.
                    if (IsPairedMcpProcess(pid, token))
                    {
                        // The command name is required; it is matched against AiTools methods
                        // below.
                        var command = root.GetProperty("command").GetString()!;

                        JsonElement parameters;

                        // When the property is missing, parameters holds a default JsonElement
                        // whose ValueKind is Undefined.
                        if (!root.TryGetProperty("parameters", out parameters))
                            parameters = default; // "parameters" missing entirely

                        // Missing, null, or the literal text "null" all become an empty object, so
                        // every tool receives an object to read.
                        if (parameters.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ||
                            (parameters.ValueKind == JsonValueKind.String &&
                             parameters.GetString()?.Trim() == "null"))
                        {
                            // emptyDoc is disposed at the end of this block, so only the cloned
                            // copy may be kept.
                            using var emptyDoc = JsonDocument.Parse("{}");
                            parameters = emptyDoc.RootElement.Clone();
                        }

                        // A string value is treated as JSON text, as some clients send parameters
                        // that way; an empty or blank string becomes {}.
                        if (parameters.ValueKind == JsonValueKind.String)
                        {
                            var raw = parameters.GetString();
                            try
                            {
                                using var paramDoc = JsonDocument.Parse(
                                    string.IsNullOrWhiteSpace(raw)
                                        ? "{}"
                                        : raw);

                                parameters = paramDoc.RootElement.Clone();
                            }
                            catch (JsonException ex)
                            {
                                // Invalid JSON is answered with a readable "Not done" result
                                // rather than an error, so the agent can correct its call.
                                await RespondAsync(
                                    new
                                    {
                                        id = id,
                                        command = command,
                                        result = $"Not done: parametersJson is not valid JSON ({ex.Message}). Pass a JSON object, e.g. {{\"Name\":\"value\"}}."
                                    });

                                return;
                            }
                        }

                        // When metadata is loaded only tools it lists can reach AiTools by
                        // reflection; with no metadata any public AiTools method name is accepted.
                        var method2Take = SpannerApp.aiServiceMetadata?.Tools == null || SpannerApp.aiServiceMetadata.Tools.Any(t => string.Equals(t.Name, command, StringComparison.OrdinalIgnoreCase))
                                          ? (typeof(AiTools).GetMethod(command) ?? typeof(AiTools).GetMethods().FirstOrDefault(m => string.Equals(m.Name, command, StringComparison.OrdinalIgnoreCase)))
                                            : null;
                        if(method2Take == null)
                        {
                            // Metadata is loaded here if still absent, so tools that exist only as
                            // static output can be found; a load failure is ignored.
                            if (SpannerApp.aiServiceMetadata == null)
                            {
                                try { await GetSetAPIMetaData(); } catch { }
                            }
                            var toolDef2Take = SpannerApp.aiServiceMetadata?.Tools?.FirstOrDefault(t => !string.IsNullOrEmpty(t.StaticOutput) && string.Equals(t.Name, command, StringComparison.OrdinalIgnoreCase));
                            // Unknown names get "not found"; a static-output tool returns its
                            // stored text, except GetGuide, whose text is filtered by the request
                            // parameters through GuideFromMetadata.
                            var res2Take = toolDef2Take == null
                             ? $"Command {command} not found."
                             : string.Equals(toolDef2Take.Name, "GetGuide", StringComparison.OrdinalIgnoreCase)
                                    ? AiTools.GuideFromMetadata(toolDef2Take.StaticOutput, parameters)
                                    : toolDef2Take.StaticOutput;

                            await RespondAsync(new { id = id, command = command, result = res2Take });
                        }
                        else
                        {
                            // The attribute decides which thread runs the tool.
                            var requiresUi = method2Take.GetCustomAttribute<AiTools.RequiresUIThreadAttribute>() != null;
                            var additional = (object?)null;
                            switch (method2Take.Name)
                            {
                                case nameof(AiTools.UndoLast):
                                case nameof(AiTools.GetAvailableUndos):
                                    // The stored sessionStartTime is the client process start
                                    // time, so undo tools see only changes made before that
                                    // process started; null when no document is selected.
                                    additional = SpannerApp.SelectedDocument?.Undos.OrderByDescending(u => u.doingTime).FirstOrDefault(u => u.doingTime <= SpannerApp.mcpSessions[pid].sessionStartTime);
                                    break;

                                case nameof(AiTools.GetImageFile):
                                case nameof(AiTools.Get2dPlanogramImage):
                                case nameof(AiTools.GetPDFData):
                                    additional = "mcp";
                                    break;
                                // GetToolSchema needs metadata to answer, so it is loaded first if
                                // absent; a failure is ignored here.
                                case "GetToolSchema":
                                    if (SpannerApp.aiServiceMetadata == null)
                                    { 
                                    try { await GetSetAPIMetaData(); } catch { } 
                                        }
                                    break;
                                
                            }

                            // Shown before the tool starts and closed in the finally block below.
                            var waitingMessage = await McpCommandStartingAsync(command);

                            string res;
                            DateTime start = DateTime.Now;
                            try
                            {
                                // UI-thread tools receive the request id as callID, pool tools an
                                // empty one.
                                res = requiresUi
                                    ? await Application.Current.Dispatcher.InvokeAsync(() => AiTools.ExecuteTool(command, parameters, method2Take, additional, callID: id))
                                    : await Task.Run(() => AiTools.ExecuteTool(command, parameters, method2Take, additional, callID: ""));
                            }
                            finally
                            {
                                // Runs whether or not the tool threw; an exception then reaches
                                // the catch block, which answers with the error message.
                                McpCommandFinished(waitingMessage, start);
                            }

                            await RespondAsync(new { id = id, command = command, result = res });
                        }

                    }
                    else
                        await RespondAsync(new { error = "MCP process not recognised by Spanner." });
                }
                else
                {
                    // Any other type value is answered with an error rather than ignored.
                    await RespondAsync(new { error = "Unknown type." });
                }
            }
            catch (Exception ex)
            {
                DateTime now = DateTime.Now;
                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spanner");
                // Date and time parts are written unpadded, and six hex characters of a new GUID
                // keep names unique when two errors occur in the same millisecond.
                var logFile = Path.Combine(logDir,
                    $"mcperror{now.Year}-{now.Month}-{now.Day}-{now.Hour}-{now.Minute}-{now.Second}-{now.Millisecond}-{Guid.NewGuid().ToString("N").Substring(0, 6)}.log");

                string errorMessage = $"{Path.GetFileName(fullPath)}: {ex.Message}";
                // The stack trace is added only when there is one.
                if (!string.IsNullOrEmpty(ex.StackTrace))
                    errorMessage += "\r\n" + ex.StackTrace;
                // Logging must not raise a new exception from the catch block, so a write failure
                // is ignored.
                try { File.WriteAllText(logFile, errorMessage); } catch { }

                // The client is only answered when a reply path was accepted and nothing has yet
                // been written to it.
                if (resFile is not null && !responded)
                {
                    try { await WriteMcpResponseAsync(resFile, new { error = $"Spanner could not process the request: {ex.Message}" }); } catch { }
                }
            }
        }

        internal static readonly JsonSerializerOptions McpJsonOptions = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }; //Unicode as language chars

        /// <summary>
        /// Removes every session whose process no longer exists or whose pid now belongs to a
        /// process with a different start time.
        /// </summary>
        private static void ClearDownMcpSessions()
        {
            // Enumerating a ConcurrentDictionary while removing entries from it is allowed and
            // does not throw.
            foreach (var entry in SpannerApp.mcpSessions)
            {
                bool exists = false;
                try
                {
                    using var proc = Process.GetProcessById(entry.Key);
                    // Equal start times prove the pid still belongs to the process that paired; a
                    // reused pid shows a different start time.
                    exists = proc.StartTime == entry.Value.sessionStartTime;
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }

                // Lookup failures caught above, such as an exited process or a start time that
                // cannot be read, also count as gone.
                if (!exists)
                    SpannerApp.mcpSessions.TryRemove(entry.Key, out _);
            }
        }

        /// <summary>
        /// True only when the token matches the key stored for pid and that pid still belongs to
        /// the process that paired.
        /// </summary>
        private static bool IsPairedMcpProcess(int pid, string? token)
        {
            // An empty token or an unpaired pid fails without touching the session list.
            if (string.IsNullOrEmpty(token) || !SpannerApp.mcpSessions.TryGetValue(pid, out var session))
                return false;

            // FixedTimeEquals takes the same time wherever the bytes differ and returns false when
            // lengths differ; a wrong token leaves the session in place.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(session.sessionKey),
                    Encoding.UTF8.GetBytes(token)))
                return false;

            try
            {
                using var proc = Process.GetProcessById(pid);
                // The start-time check rejects a new process that has inherited the paired pid.
                if (proc.StartTime == session.sessionStartTime)
                    return true;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }

            // Reached only when the process check fails, so a dead or replaced client loses its
            // session here.
            SpannerApp.mcpSessions.TryRemove(pid, out _);
            return false;
        }

        /// <summary>
        /// Shows an MCP tool's waiting message in Spanner so the user can see what is running.
        /// </summary>
        /// <param name="command">The command being run</param>
        private static async Task<string> McpCommandStartingAsync(string command)
        {
            // The entry text doubles as the key McpCommandFinished uses to find this line; two
            // runs of the same command in the same second produce equal text, and IndexOf then
            // updates the first.
            var entry = $"{DateTime.Now:HH:mm:ss}  {command} …";

            try
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Counted on the UI thread together with the list change, so the count and the
                    // tooltip stay in step.
                    mcpCommandsRunning++;
                    // Keeps at most 12 lines by dropping the oldest before adding.
                    while (SpannerApp.AiToolTip.Count >= 12)
                        SpannerApp.AiToolTip.RemoveAt(0);
                    SpannerApp.AiToolTip.Add(entry);

                    SpannerApp.Main.OpenAiTooltip();
                });
                await Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background); //Let the tooltip render before the tool starts.
            }
            catch { }
            return entry;
        }

        /// <summary>
        /// Records the total time each MCP tool or command took.
        /// </summary>
        private static void McpCommandFinished(string entry, DateTime started)
        {
            // BeginInvoke queues the update without waiting, so the caller returns at once.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Clamped at zero so a call without a matching start cannot drive the count
                    // negative.
                    mcpCommandsRunning = Math.Max(0, mcpCommandsRunning - 1);
                    var index = SpannerApp.AiToolTip.IndexOf(entry);
                    if (index >= 0)
                        SpannerApp.AiToolTip[index] = entry.TrimEnd(' ', '…') + $"  {(DateTime.Now - started).TotalMilliseconds:0} ms";

                    // Only the last running tool schedules the tooltip to close, so overlapping
                    // tools keep it open.
                    if (mcpCommandsRunning == 0)
                        SpannerApp.Main.CloseAiTooltipLater();
                }
                catch { }
            });
        }

        /// <summary>
        /// Writes the reply to a .tmp file and then moves it over the final name, so the client
        /// never sees a partly written .json file.
        /// </summary>
        private static async Task WriteMcpResponseAsync(string finalPath, object payload)
        {
            // "res_1.json" becomes "res_1.tmp"; the check is case-sensitive, so "res_1.JSON"
            // becomes "res_1.JSON.tmp".
            var tmpPath = finalPath.EndsWith(".json") ? finalPath[..^5] + ".tmp" : finalPath + ".tmp";
            var json = JsonSerializer.Serialize(payload, McpJsonOptions);//Unicode as language chars for stat names;
            await File.WriteAllTextAsync(tmpPath, json);
            // overwrite: true replaces an older reply with the same name.
            File.Move(tmpPath, finalPath, overwrite: true);
        }

        /// <summary>
        /// Held in a static field so the watcher stays alive for the life of the process and so a
        /// second start can be detected.
        /// </summary>
        private static FileSystemWatcher? mcpWatcher;
        // The request files being handled, so a file seen twice (by the first look and an event) runs once.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> mcpFilesHandled = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Hands each request file that a local MCP client drops in <LocalApplicationData>/Spanner/Automation
        /// (pair_*.json, cmd_*.json, written as .tmp and renamed) to ProcessMcpFileAsync, those already
        /// waiting included. Started once, when the main window loads.
        /// </summary>
        public static void StartMcpFileWatcher()
        {
            // A second call is a no-op, so only one watcher ever runs.
            if (mcpWatcher != null)
                return;
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Spanner", "Automation");
            // Created first because FileSystemWatcher needs the folder to exist.
            Directory.CreateDirectory(dir);
            // Accepts cmd_* and pair_* files but not pair_res_* or res_* replies; TryAdd drops a
            // path already being handled, and the finally removes it so a later file with the same
            // name is processed again.
            void Hand(string path)
            {
                var name = Path.GetFileName(path);
                if ((name.StartsWith("cmd_", StringComparison.OrdinalIgnoreCase) || (name.StartsWith("pair_", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("pair_res_", StringComparison.OrdinalIgnoreCase)))
                    && mcpFilesHandled.TryAdd(path, 0))
                    _ = Task.Run(async () =>
                    {
                        try { await ProcessMcpFileAsync(path); }
                        finally { mcpFilesHandled.TryRemove(path, out _); }
                    });
            }
            // FileName changes only fire create and rename events, not content writes; the *.json
            // filter means a .tmp file is seen only once it is renamed to .json, which raises
            // Renamed.
            mcpWatcher = new FileSystemWatcher(dir, "*.json") { NotifyFilter = NotifyFilters.FileName };
            mcpWatcher.Created += (s, e) => Hand(e.FullPath);
            mcpWatcher.Renamed += (s, e) => Hand(e.FullPath);
            mcpWatcher.EnableRaisingEvents = true;
            // Files left before startup are handled too; one that is also reported by an event is
            // filtered out by mcpFilesHandled.
            foreach (var file in Directory.GetFiles(dir, "*.json"))
                Hand(file);
        }
        //----------------------------------------------------------------------------------------------------
        //Live MCP functions
        //Spanner AI functions
        //----------------------------------------------------------------------------------------------------

        private static async Task RunWaitingTimerAsync(MessageData waitingMessage, CancellationToken cancellationToken)
        {
            // Ticks once a second and shows the elapsed seconds in the waiting message until the
            // token is cancelled.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

            int seconds = 0;

            try
            {
                while (await timer.WaitForNextTickAsync(cancellationToken))
                {
                    seconds++;

                    // Content raises PropertyChanged, so the change is made on the dispatcher for
                    // the bound UI.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        waitingMessage.Content = seconds.ToString();
                    });
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public static async Task RemoveTreadIDFromServer(string id)
        {
            // The DELETE is started but not awaited, so this returns at once and the outcome of
            // the call is never seen.
            _ = App.AiWebClient.DeleteAsync($"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-clear-thread/{id}");
        }

        public static async Task ClearStatusMessages()
        {
            // ToList takes a copy first so items can be removed from AIUIMessages without changing
            // the sequence being walked; user, assistant, tool and completion messages stay.
            AIObjects.SpannerApp.AIUIMessages.Where(msg => msg.Type == MessageData.MessageType.Status || msg.Type == MessageData.MessageType.Error || msg.Type == MessageData.MessageType.Waiting).ToList().ForEach(msg => AIObjects.SpannerApp.AIUIMessages.Remove(msg));
        }

        /// <summary>
        /// Gets the configuration of the model with the given index, including its available options.
        /// </summary>
        /// <param name="index">Model index requested for configuration inspection.</param>
        /// <returns>The model configuration, or null if it could not be found.</returns>
        public static async Task<AiDataTransferModels.BasicModelConfig?> GetModelDetails(int index)
        {
            // Looks up the model with the given index in the ai-get-models reply, joining its
            // option keys to the option entries in the same reply; any failure is shown in a
            // message box and null is returned.
            try
            {
                var validationCheck = new Dictionary<string, string>
                    {
                        { "code-se8", ToolkitFunctions.SE8(AIObjects.SpannerApp.AIaccessCode, true)},
                        { "guid-se8", ToolkitFunctions.SE8(Settings.Default.guid, true)}
                    };

                // The reply is one JSON array that mixes option items, which have a "type"
                // property, and model items, which have a "model" property.
                var response = await App.WebClient.PostAsync($"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-get-models", new FormUrlEncodedContent(validationCheck));
                var result = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    
                    var items = JsonSerializer.Deserialize<List<JsonElement>>(result);
                    var optionsList = new List<AiDataTransferModels.BasicModelOptions>();

                    // Options are gathered in a first pass so the model pass below can join
                    // against all of them whatever their order in the array.
                    foreach (var item in items)
                    {
                        if (item.TryGetProperty("type", out var _))
                        {
                            optionsList.Add(JsonSerializer.Deserialize<AiDataTransferModels.BasicModelOptions>(item, options));
                        }
                    }

                    foreach (var item in items) 
                    {
                        if (item.TryGetProperty("model", out var _))
                        {
                            var modelRoute = JsonSerializer.Deserialize<AiDataTransferModels.BasicModelConfig>(item, options);
                            // Models with no option keys skip the join and are returned as
                            // deserialized.
                            if (!string.IsNullOrEmpty(modelRoute.Options))
                            {
                                // Options is a space-separated list of keys joined to option
                                // entries by Key; each key yields (first non-default Option, the
                                // default entry's Values or else the first word of the first
                                // entry's Values, the non-default Values), and keys with no
                                // non-default entry are dropped. For keys "temp effort", entries
                                // {temp, default, "0.7"} and {temp, slider, "0 1"} give ("slider",
                                // "0.7", "0 1"), and effort, having no entries, is dropped.
                                var ss = modelRoute.Options.Split(" ").GroupJoin(optionsList, o => o, bmo => bmo.Key, (o, bmo) => 
                                    new StringStringStringObj(bmo.Any(x => x.Option != "default") ? bmo.First(x => x.Option != "default").Option : null, bmo.Any(x => x.Option=="default") ? bmo.First(x => x.Option == "default").Values : bmo.Any() ? bmo.First().Values.Split(" ")[0] : null, bmo.Any(x => x.Option != "default") ? bmo.First(x => x.Option != "default").Values : null)).Where(sss => !string.IsNullOrEmpty(sss.String1) && !string.IsNullOrEmpty(sss.String3)).ToList();
                                // The matching model is returned as a copy that carries the parsed
                                // option list.
                                if (modelRoute.Index == index)
                                    return new AiDataTransferModels.BasicModelConfig(modelRoute.Index, modelRoute.Route, modelRoute.Region, modelRoute.Model, modelRoute.Description, modelRoute.Options, ss);
                            }
                            if(modelRoute.Index == index)
                                return modelRoute;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ((App)Application.Current).Dispatcher.Invoke(() => System.Windows.MessageBox.Show($"{SpannerLanguage.Model} {SpannerLanguage.Options} {SpannerLanguage.Unavailable}: {ex.Message}"));
            }
            // Reached on a non-success status, when no model has the index, or after an error.
            return null;
        }

        /// <summary>
        /// Returns the server's reply body whatever its status code, or an empty string when the
        /// request itself throws.
        /// </summary>
        public static async Task<string> TestConnection(int modelIndex, bool raw = false)
        {
            try
            {
                var validationCheck = new Dictionary<string, string>
                    {
                        { "code-se8", ToolkitFunctions.SE8(AIObjects.SpannerApp.AIaccessCode, true)},
                        {"guid-se8",ToolkitFunctions.SE8(Settings.Default.guid,true) },
                        {"model-index", modelIndex.ToString() },
                        {"return-raw", raw?"true":"false" }
                    };

                var response = await App.WebClient.PostAsync($"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-connect-test", new FormUrlEncodedContent(validationCheck));

                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Asks the server to switch model and updates the local index and name only when it
        /// answers with a success status; network errors are not caught here and reach the caller.
        /// </summary>
        public static async Task ChangeModelIndex(int newIndex, string newName)
        {
            var validationCheck = new Dictionary<string, string>
                    {
                        { "code-se8", ToolkitFunctions.SE8(AIObjects.SpannerApp.AIaccessCode, true)},
                        {"guid-se8",ToolkitFunctions.SE8(Settings.Default.guid,true) },
                        {"iCode", AIObjects.SpannerApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(AIObjects.SpannerApp.installationNo1 * AIObjects.SpannerApp.installationNo2)).Replace("=", string.Empty)) },
                        {"newIndex",newIndex.ToString() }
                    };
            var response = await App.WebClient.PostAsync($"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-change-model", new FormUrlEncodedContent(validationCheck));
            var results = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                AIObjects.SpannerApp.AImodelIndex = newIndex;
                AIObjects.SpannerApp.AIModelName = newName;
            }
        }

        /// <summary>
        /// Fetches the model list and filters it by the allowed indices. A single allowed model
        /// other than the current one is switched to directly, and several open the selector
        /// dialog. An empty list, no allowed item at all, or one model that is already current ends
        /// in an "unavailable" message. Exceptions are swallowed.
        /// </summary>
        public static async Task SelectModel()
        {
            try
            {
                var validationCheck = new Dictionary<string, string>
                    {
                        { "code-se8", ToolkitFunctions.SE8(AIObjects.SpannerApp.AIaccessCode, true) },
                        {"guid-se8",ToolkitFunctions.SE8(Settings.Default.guid,true) }
                    };

                var response = await App.WebClient.PostAsync($"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-get-models", new FormUrlEncodedContent(validationCheck));
                var result = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                {
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

                    var items = JsonSerializer.Deserialize<List<JsonElement>>(result);

                    var modelRoutes = new List<AiDataTransferModels.BasicModelConfig>();
                    AiDataTransferModels.AllowedModelsSE8 allowedModels = null;
                    List<int> allowed = new List<int>();

                    foreach (var item in items)
                    {
                        // The allowed item holds an ES8-encoded, space-separated list of model
                        // indices; parts that are not integers are skipped.
                        if(item.TryGetProperty("allowed", out var _))
                        {
                            allowedModels = JsonSerializer.Deserialize<AiDataTransferModels.AllowedModelsSE8>(item, options);
                            if(!string.IsNullOrEmpty(allowedModels.Allowed))
                                foreach(var ss in ToolkitFunctions.ES8(allowedModels.Allowed).Split(" "))
                                {
                                    if(int.TryParse(ss, out var iSS))
                                    {
                                        allowed.Add(iSS);
                                    }
                                }
                        }
                        else if (item.TryGetProperty("model", out var _))
                        {
                            var modelConfig = JsonSerializer.Deserialize<AiDataTransferModels.BasicModelConfig>(item, options);
                            // allowed is filled while the array is read, so model items that come
                            // before the allowed item are judged with an empty list; with an empty
                            // list every route except "studio" is kept.
                            if ((allowed.Count==0 && modelConfig.Route != "studio") || allowed.Contains(modelConfig.Index))
                            {
                                modelRoutes.Add(modelConfig);
                            }
                        }
                    }

                    // Without an allowed item nothing is offered even if models were kept, and the
                    // method falls through to the "unavailable" message.
                    if (allowedModels != null && modelRoutes.Count > 0)
                    {
                        // A single model that is already selected needs no change and also falls
                        // through to the message.
                        if (modelRoutes.Count > 1 || modelRoutes[0].Index != AIObjects.SpannerApp.AImodelIndex)
                        {
                            if(modelRoutes.Count == 1)
                            {
                                await ChangeModelIndex(modelRoutes[0].Index, modelRoutes[0].Model);
                                return;
                            }
                            else
                            {
                                // The selector is modal and must be created on the UI thread,
                                // owned by the main window.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    var modelSelector = new AIModelSelectorX(modelRoutes) { Owner = AIObjects.SpannerApp.Main };
                                    modelSelector.ShowDialog();
                                });
                                return;
                            }
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show($"{SpannerLanguage.Model} {SpannerLanguage.Options} {SpannerLanguage.Unavailable}");
                    });

                }
                else
                {
                    ((App)Application.Current).Dispatcher.Invoke(() => System.Windows.MessageBox.Show(result));
                }
            }
            catch
            {  }
        }

        /// <summary>
        /// Sends a one-off prompt to the given route, model and region and returns the raw reply
        /// body, or an empty string if the request throws.
        /// </summary>
        public static async Task<string> TestModelResponse(string route, string modelName, string region, string prompt, bool raw)
        {
            try
            {
                var values = new Dictionary<string, string>
                    {
                        { "code-se8", ToolkitFunctions.SE8(AIObjects.SpannerApp.AIaccessCode, true) },
                        {"guid-se8",ToolkitFunctions.SE8(Settings.Default.guid,true) },
                        {"region", region },
                        {"prompt", prompt },
                        {"route", route },
                        {"model-name", modelName },
                        {"return-raw", raw?"true":"false" }
                    };

                var response = await App.WebClient.PostAsync($"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-connect-model", new FormUrlEncodedContent(values));
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Replaced with a new linked source on every pass of ProcessChatTurnAsync; cancelling it
        /// aborts only the current stream and makes the turn retry with AnswerNow set.
        /// </summary>
        public static CancellationTokenSource ForceAnswerNowCts;
        /// <summary>
        /// Runs one user turn. It posts the request and, while the server answers with a handoff,
        /// runs the listed desktop tools locally and sends their results in the next pass. It stops
        /// on complete, error, cancellation or failure. Around the loop it keeps a one-second
        /// waiting counter, records the turn's cost, logs usage and refreshes the remaining
        /// credits.
        /// </summary>
        public static async Task ProcessChatTurnAsync(ChatCompletionRequest request, CancellationToken token)
        {
            // Linked so the waiting timer stops on caller cancellation, and cancelled in finally
            // so it always stops at the end of the turn.
            using var timerCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var start = DateTime.Now;
            // The chat log length before the turn tells later code whether the turn added entries
            // to bill.
            var preChatMessages = AIObjects.SpannerApp.aIChat.Count;
            try
            {
                // The first undo entry at turn start is what undo tools receive, so they work only
                // on changes that existed before this turn.
                var preChatLastUndo = AIObjects.SpannerApp.SelectedDocument == null ? null : AIObjects.SpannerApp.SelectedDocument.Undos.FirstOrDefault();

                bool requiresAnotherPass = true;

                // The newest request message, the user's prompt, is shown in the UI list.
                AIObjects.SpannerApp.AIUIMessages.Add(request.Messages.Last());
                var waiting = new AIObjects.MessageData
                {
                    Content = "0",
                    Role = "update",
                    Type = MessageData.MessageType.Waiting
                };

                // The waiting placeholder is kept last; status lines are inserted at Count - 1 so
                // they stay above it.
                AIObjects.SpannerApp.AIUIMessages.Add(waiting);
                _ = RunWaitingTimerAsync(
                        waiting,
                        timerCts.Token);

                // Each pass sends the request once; only a handoff sets up another pass.
                while (requiresAnotherPass && !token.IsCancellationRequested)
                {
                    SseEvent? sseEvent = null;
                    // A new source per pass means a force-answer cancel affects only the stream
                    // that is running.
                    using (ForceAnswerNowCts = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        try
                        {
                            sseEvent = await SendSpannerChatStreamAsync(
                                request,
                                ForceAnswerNowCts.Token,
                                start);
                        }
                        catch (OperationCanceledException)
                        when (!token.IsCancellationRequested &&
                              ForceAnswerNowCts.IsCancellationRequested)
                        {
                            //FAST RESPONSE

                            // Force answer NOW requested by user.

                            request.AnswerNow = true;

                            // The same request is sent again on the next pass, now with AnswerNow
                            // set, and the status line is placed above the waiting placeholder.
                            AIObjects.SpannerApp.AIUIMessages.Insert(
                                AIObjects.SpannerApp.AIUIMessages.Count - 1,
                                new MessageData
                                {
                                    Content =
                                        $"{(DateTime.Now - start).TotalSeconds:0.#}s Switching to fast response...",

                                    Role = "update",
                                    Type = MessageData.MessageType.Status,
                                    Additional = "⚡"
                                });

                            continue;
                        }
                    }

                    // A handoff means the server wants desktop tools run before it can finish.
                    if (sseEvent?.Type == "handoff")
                    {
                        var jsonOptions = new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        };

                        var handoffData = JsonSerializer.Deserialize<ToolHandOff>(
                            sseEvent.Payload,
                            jsonOptions);

                        // Token figures are only overwritten when the server sends them.
                        if (handoffData.Usage != null)
                        {
                            if (handoffData.Usage.contextLength != null)
                                AIObjects.SpannerApp.ContextLength = (int)handoffData.Usage.contextLength;

                            if (handoffData.Usage.inputTokens != null)
                                AIObjects.SpannerApp.InputTokens = (int)handoffData.Usage.inputTokens;
                        }

                        // The thread id is carried into the next pass and kept on the app for
                        // later turns.
                        request.ThreadId = handoffData.ThreadId;
                        AIObjects.SpannerApp.aIThreadID = handoffData.ThreadId;

                        // Server messages are logged before the tool results so the chat log keeps
                        // the server's order.
                        var serverMessages = ExtractServerMessages(sseEvent);

                        if (serverMessages.Count > 0)
                            AIObjects.SpannerApp.aIChat.AddRange(serverMessages);

                        // Adds this pass's credits to the newest chat entry, so multi-pass turns
                        // accumulate cost on that entry.
                        if (AIObjects.SpannerApp.aIChat.Count > 0)
                            AIObjects.SpannerApp.aIChat[^1].CreditsUsed +=
                                handoffData.Usage?.CreditsUsed ?? 0;

                        // Cleared so the next pass carries only this pass's tool results along
                        // with ThreadId.
                        request.Messages.Clear();

                        // Restarts the one-hour inactivity timer, cancelling and disposing the
                        // previous one first.
                        if (AIObjects.SpannerApp.clearChats != null)
                        {
                            AIObjects.SpannerApp.clearChats.Cancel();
                            AIObjects.SpannerApp.clearChats.Dispose();
                        }

                        AIObjects.SpannerApp.clearChats = new CancellationTokenSource();
                        StartSessionExpirationTimerAsync(
                            AIObjects.SpannerApp.clearChats.Token);

                        // Start tick for timing the whole batch of tool calls.
                        var datetick = DateTime.Now.Ticks;

                        // Tools run one after another in the order the server listed them.
                        foreach (var toolCall in handoffData.DesktopToolCalls)
                        {
                            // Cache the result of the reflection lookup at this point once, do not repeat this lookup inside ExecuteTool!
                            MethodInfo method2Take =
                                typeof(AiTools).GetMethod(toolCall.Name) ??
                                typeof(AiTools).GetMethods().FirstOrDefault(
                                    m => string.Equals(
                                        m.Name,
                                        toolCall.Name,
                                        StringComparison.OrdinalIgnoreCase));

                            // method2Take is null for unknown names, which sends the call to the
                            // pool path and passes null on to ExecuteTool.
                            var requiresUi =
                                method2Take?.GetCustomAttribute<AiTools.RequiresUIThreadAttribute>()
                                != null;

                            object? additional = null;

                            // Undo tools only see the changes made before this chat turn started
                            switch (toolCall.Name)
                            {
                                case nameof(AiTools.UndoLast):
                                case nameof(AiTools.GetAvailableUndos):
                                    // Both undo tools get the undo captured before the turn
                                    // started.
                                    additional = preChatLastUndo;
                                    break;
                            }

                            // UI-thread tools receive the tool's CallId, pool tools an empty
                            // string.
                            string fileOutput = requiresUi
                                ? await ((App)Application.Current).Dispatcher!.InvokeAsync(
                                    () => AiTools.ExecuteTool(
                                        toolCall.Name,
                                        toolCall.Arguments,
                                        method2Take,
                                        additional,
                                        toolCall.CallId))
                                : await Task.Run(
                                    () => AiTools.ExecuteTool(
                                        toolCall.Name,
                                        toolCall.Arguments,
                                        method2Take,
                                        additional,
                                        ""));

                            var toolMessage = new MessageData
                            {
                                Role = "tool",
                                Type = MessageData.MessageType.ToolCall,
                                Content = fileOutput,
                                CallId = toolCall.CallId ?? string.Empty,
                                Name = toolCall.Name,
                                CreditsUsed = handoffData.Usage?.CreditsUsed ?? 0
                            };

                            // Added to the request so the next pass sends it, and to the chat log
                            // so a history resend includes it.
                            request.Messages.Add(toolMessage);
                            AIObjects.SpannerApp.aIChat.Add(toolMessage);
                        }

                        // When the line just above the waiting placeholder names every tool of
                        // this pass in spaced form, it is marked done with the batch time.
                        if (
                            AIObjects.SpannerApp.AIUIMessages.Count > 1
                            &&
                            handoffData.DesktopToolCalls.All(
                                tc =>
                                    AIObjects.SpannerApp.AIUIMessages[
                                        AIObjects.SpannerApp.AIUIMessages.Count - 2
                                    ].Content.Contains(
                                        SpannerApp.SpacedName(tc.Name))))
                        {
                            // Ticks are 100 ns, so dividing by 10000 gives milliseconds;
                            // 15,000,000 ticks gives 1500 and is shown as " 🗸 (1,500ms)" with the
                            // current culture's group separator.
                            var timems = (DateTime.Now.Ticks - datetick) / 10000.0d;

                            AIObjects.SpannerApp.AIUIMessages[
                                AIObjects.SpannerApp.AIUIMessages.Count - 2
                            ].Additional += " 🗸 (" + timems.ToString("N0") + "ms)";
                        }
                    }
                    else
                    {
                        // complete and error end the loop; a resend inside the stream has already
                        // been followed to its own terminal event.
                        requiresAnotherPass = false;
                    }
                }

                // Turns cancellation that ended the loop quietly into the cancelled path below.
                token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            when (token.IsCancellationRequested)
            {
                // Transient lines, the waiting placeholder included, are removed before the cancel
                // notice is added.
                await ClearStatusMessages();

                AIObjects.SpannerApp.AIUIMessages.Add(
                    new AIObjects.MessageData
                    {
                        Content = "Request cancelled.",
                        Role = "update",
                        Type = MessageData.MessageType.Error
                    });
            }
            catch (Exception ex)
            {
                // Covers timeouts, dropped streams and non-success HTTP status codes, showing the
                // exception message.
                await ClearStatusMessages();

                AIObjects.SpannerApp.AIUIMessages.Add(
                    new AIObjects.MessageData
                    {
                        Content = "Connection error: " + ex.Message,
                        Role = "update",
                        Type = MessageData.MessageType.Error
                    });
            }
            finally
            {
                // Stops the waiting counter on every exit path.
                timerCts.Cancel();
            }

            // The cost is the newest chat entry's credits only when the turn added entries;
            // otherwise zero. This also runs after a cancel or an error.
            int chatCost = AIObjects.SpannerApp.aIChat.Count <= preChatMessages
                ? 0
                : AIObjects.SpannerApp.aIChat.Last().CreditsUsed;

            // Ticks divided by 10,000,000 is integer division, so the time is whole seconds:
            // 127,000,000 ticks shows "12s".
            AIObjects.SpannerApp.AIUIMessages.Add(
                new AIObjects.MessageData
                {
                    Content =
                        $"{(DateTime.Now.Ticks - start.Ticks) / 10000000:0.#}s",

                    CreditsUsed = chatCost,
                    Role = "update",
                    Type = MessageData.MessageType.Complete
                });

            // The SQLite logging runs on the thread pool so it does not hold up the caller's
            // thread.
            await Task.Run(() => LogAIUsage(chatCost));

            // Refreshed after every turn; the lookup returns 0 on any failure.
            AIObjects.SpannerApp.AICreditsRemaining = await GetRemainingCredits();
        }

        /// <summary>
        /// Sends a chat request to the Spanner server and streams Server‑Sent Events back to the caller.
        /// </summary>
        /// <param name="request">The chat request payload to send.</param>
        /// <param name="cancellationToken">Token for cancelling the request.</param>
        /// <returns>The terminal <see cref="SseEvent"/> of the event stream.</returns>
        public static async
        Task<SseEvent> SendSpannerChatStreamAsync(
            ChatCompletionRequest request,
            CancellationToken cancellationToken, DateTime start)
        {
            // The whole request is serialized with default options, so property names go out as
            // declared.
            var content = new StringContent(
                JsonSerializer.Serialize(request),
                Encoding.UTF8,
                "application/json");

            using var requestMessage =
                new HttpRequestMessage(
                    HttpMethod.Post,
                    AIObjects.SpannerApp.AIAPIBaseUrl + "/ai-spanner-chat-stream")
                {
                    Content = content
                };

            // Headers-only completion lets the events be read as they arrive.
            using var response =
                await App.AiWebClient.SendAsync(
                    requestMessage,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);

            // A non-success status throws HttpRequestException, which ProcessChatTurnAsync shows
            // as a connection error.
            response.EnsureSuccessStatusCode();

            using var stream =
                await response.Content.ReadAsStreamAsync(cancellationToken);

            using var reader =
                new StreamReader(stream);

            // Set by a terminal event or by a history resend; still null after the loop means the
            // stream ended with no result.
            SseEvent? terminalState = null;

            while (!cancellationToken.IsCancellationRequested)
            {
                string line;
                using (var readTimeoutCts =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // No SSE activity for this long means the stream
                    // is stalled (dropped connection, wedged handler)
                    // not a slow-but-progressing response.
                    readTimeoutCts.CancelAfter(TimeSpan.FromSeconds(45));

                    try
                    {
                        line = await reader.ReadLineAsync(readTimeoutCts.Token);
                    }
                    catch (OperationCanceledException)
                        when (!cancellationToken.IsCancellationRequested)
                    {
                        // Only the read timeout becomes a TimeoutException; cancellation by the
                        // caller, including a force-answer cancel, still throws
                        // OperationCanceledException for the caller to tell apart.
                        throw new TimeoutException(
                            SpannerLanguage.Connection + " " + SpannerLanguage.Error);
                    }
                }

                // End of stream; the checks after the loop decide between cancellation, a result
                // and an IOException.
                if (line is null)
                {
                    break;
                }

                // Blank lines and SSE fields other than data are skipped.
                if (string.IsNullOrWhiteSpace(line) ||
                    !line.StartsWith("data: "))
                {
                    continue;
                }

                var json = line.Substring("data: ".Length);

                // A payload of JSON null deserializes to null and is skipped.
                var sseEvent =
                    JsonSerializer.Deserialize<SseEvent>(json);

                if (sseEvent is null)
                {
                    continue;
                }

                // Each event is handled on the UI thread; InvokeAsync with an async lambda yields
                // a DispatcherOperation of Task, and Unwrap waits for that inner task too,
                // including a recursive resend, before the next line is read.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    switch (sseEvent.Type)
                    {
                        case "status":
                            try
                            {
                                var status =
                                    JsonSerializer.Deserialize<StatusPayload>(
                                        sseEvent.Payload);
                                // Other statuses are always added, but "Thinking" is added only
                                // when no message in the list already ends with it; lines are
                                // prefixed with the elapsed seconds, such as "3.2s".
                                if (status.Message != "Thinking" || !AIObjects.SpannerApp.AIUIMessages.Any(m => m.Content.EndsWith("Thinking")))
                                {
                                    AIObjects.SpannerApp.AIUIMessages.Insert(
AIObjects.SpannerApp.AIUIMessages.Count - 1,
new MessageData
{
    Content = $"{(DateTime.Now - start).TotalSeconds:0.#}s {SpannerApp.LanguageSubstitution(SpannerApp.SpacedName(status.Message))}",
    Role = "update",
    Type = MessageData.MessageType.Status,
    Additional = status.Message == "Thinking" ? "⏳" : string.Empty
});
                                }

                                // The server can report which model actually answered, and the
                                // app's model name follows it.
                                if(status.Model != null && status.Model != SpannerApp.AIModelName)
                                {
                                    SpannerApp.AIModelName = status.Model;
                                }
                            }
                            catch { } //Status messages are not important enough to throw an error, they do not exist on all chat clients
                            break;

                        case "complete":
                            {
                                // Removes status lines and the waiting placeholder before the
                                // answer appears.
                                await ClearStatusMessages();

                                var serverMessages = ExtractServerMessages(sseEvent);

                                if (serverMessages.Count > 0) 
                                    AIObjects.SpannerApp.aIChat.AddRange(serverMessages);

                                var final =
                                    JsonSerializer.Deserialize<FinalResponse>(
                                        sseEvent.Payload);

                                // Token figures are taken only when both are present.
                                if (final.Usage != null)
                                {
                                    if (final.Usage.inputTokens != null && final.Usage.contextLength != null)
                                    {
                                        SpannerApp.ContextLength = (int)final.Usage.contextLength!;
                                        SpannerApp.InputTokens = (int)final.Usage.inputTokens!;
                                    }
                                }

                                //this string stays clean for storage / chat log
                                string? output =
                                    string.IsNullOrWhiteSpace(final.Output)
                                        ? "[No text generated]"
                                        : final.Output;

                                var assistantMessage = new MessageData
                                {
                                    Role = "assistant",
                                    Content = output,
                                    CreditsUsed = final.Usage?.CreditsUsed ?? 0
                                };

                                // Overwrites the newest chat entry's credits with this answer's
                                // credits, so after a handoff the total added earlier is replaced.
                                if (AIObjects.SpannerApp.aIChat.Count > 0 && serverMessages.Count > 0) //Look in chat log execution not the message data passed through (it may have multiple additionals not the last which hides credit)
                                    AIObjects.SpannerApp.aIChat[AIObjects.SpannerApp.aIChat.Count - 1].CreditsUsed = assistantMessage.CreditsUsed;

                                AIObjects.SpannerApp.AIUIMessages.Add(
                                    assistantMessage);

                                if (SpannerApp.AIModelName != final.Model)
                                {
                                    SpannerApp.AIModelName = final.Model;
                                }

                                // With a thread id the inactivity timer is restarted and the id
                                // stored; without one, an existing server thread is deleted and
                                // the local id cleared.
                                if (!string.IsNullOrEmpty(final.ThreadId))
                                {
                                    if (SpannerApp.clearChats != null)
                                    {
                                        SpannerApp.clearChats.Cancel();
                                        SpannerApp.clearChats.Dispose();
                                    }

                                    SpannerApp.clearChats = new CancellationTokenSource();
                                    StartSessionExpirationTimerAsync(SpannerApp.clearChats.Token);

                                    SpannerApp.aIThreadID = final.ThreadId;
                                }
                                else if (!string.IsNullOrEmpty(SpannerApp.aIThreadID))
                                {
                                    RemoveTreadIDFromServer(SpannerApp.aIThreadID);
                                    SpannerApp.aIThreadID = null;
                                }
                            }
                            break;

                        // The server has lost its thread, so the full local chat log is sent again
                        // without a thread id.
                        case "resend_history":
                            {
                                request.Messages.Clear();
                                
                                SpannerApp.AIUIMessages.Insert(
                                SpannerApp.AIUIMessages.Count - 1,
                                new MessageData
                                {
                                    Content = $"{(DateTime.Now - start).TotalSeconds:0.#}s {SpannerLanguage.Session} {SpannerLanguage.Expired}, {SpannerLanguage.Resending} {SpannerLanguage.History}",
                                    Role = "update",
                                    Type = MessageData.MessageType.Status
                                });

                                foreach (var message in AIObjects.SpannerApp.aIChat)
                                    request.Messages.Add(message);

                                request.ThreadId = null;
                                AIObjects.SpannerApp.aIThreadID = null;

                                // Recursive call with the caller's token; its terminal event,
                                // possibly a handoff, becomes this call's result.
                                SseEvent resentResponse = await SendSpannerChatStreamAsync(
                                    request,
                                    cancellationToken,
                                    start);

                                terminalState = resentResponse;
                            }
                            break;

                        case "error":
                            {
                                // Transient lines are cleared so the error message is the last
                                // thing shown.
                                await ClearStatusMessages();

                                var status =
                                    JsonSerializer.Deserialize<StatusPayload>(
                                        sseEvent.Payload);

                                AIObjects.SpannerApp.AIUIMessages.Add(
                                    new MessageData
                                    {
                                        Content = status.Message,
                                        Role = "update",
                                        Type = MessageData.MessageType.Error
                                    });

                                // Token figures are taken from the error too when the server sends
                                // them.
                                if (status.Usage != null)
                                {
                                    if (status.Usage.contextLength != null)
                                        AIObjects.SpannerApp.ContextLength = (int)status.Usage.contextLength;

                                    if (status.Usage.inputTokens != null)
                                        AIObjects.SpannerApp.InputTokens = (int)status.Usage.inputTokens;
                                }
                            }
                            break;
                    }
                }).Task.Unwrap();

                // The recursive call has already read its own stream to the end, so this stream is
                // abandoned.
                if (sseEvent.Type=="resend_history")
                {
                    break;
                }

                // Status events keep the loop reading; these three end it.
                if (sseEvent.Type is "complete" or "handoff" or "error")
                {
                    terminalState = sseEvent;
                    break;
                }
            }

            // A cancel that ended the loop is reported as cancellation rather than as a missing
            // result.
            cancellationToken.ThrowIfCancellationRequested();

            if (terminalState is null)
            {
                // The stream closed without a terminal event.
                throw new IOException(
                    SpannerLanguage.Connection + " " + SpannerLanguage.Error);
            }

            return terminalState;
        }

        /// <summary>
        /// After an hour without being cancelled, clears the chat log and thread id, posts an
        /// expiry notice and resets the input token count; callers start it without awaiting and
        /// cancel it whenever a new answer or handoff arrives.
        /// </summary>
        private static async Task StartSessionExpirationTimerAsync(
            CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(
                    TimeSpan.FromHours(1),
                    cancellationToken);

                // Cleared so the next answer starts a new timer without cancelling this finished
                // one.
                AIObjects.SpannerApp.clearChats = null;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    AIObjects.SpannerApp.aIChat.Clear();
                    AIObjects.SpannerApp.aIThreadID = null;

                    AIObjects.SpannerApp.aIChat.Add(
                        new AIObjects.MessageData
                        {
                            Role = "update",
                            Content =
                                "Your session expired due to inactivity. Start typing to begin a new conversation."
                        });

                    AIObjects.SpannerApp.InputTokens = 0;
                });
            }
            catch (TaskCanceledException)
            {
                // Timer is restarted whenever a new message is submitted.
            }
        }

        /// <summary>
        /// One SSE data line: Type is status, complete, handoff, error or resend_history, and
        /// Payload is kept raw for the handler to deserialize.
        /// </summary>
        public class SseEvent
        {
            [JsonPropertyName("type")]
            public string Type { get; set; } = string.Empty;

            [JsonPropertyName("payload")]
            public JsonElement Payload { get; set; }
        }
        /// <summary>
        /// Payload of status and error events.
        /// </summary>
        public class StatusPayload
        {
            [JsonPropertyName("message")]
            public string Message { get; set; } = string.Empty;

            [JsonPropertyName("context")]
            public JsonElement? Context { get; set; }

            [JsonPropertyName("model")]
            public string? Model { get; set; }

            [JsonPropertyName("usage")]
            public UsageData? Usage { get; set; }
        }
        /// <summary>
        /// Handoff payload: usage, thread id and the desktop tools the server wants run.
        /// </summary>
        public class ToolHandOff
        {
            [JsonPropertyName("usage")]
            public UsageData? Usage { get; set; }

            [JsonPropertyName("output")]
            public string Output { get; set; } = string.Empty;

            [JsonPropertyName("model")]
            public string Model { get; set; } = string.Empty;

            [JsonPropertyName("threadId")]
            public string? ThreadId { get; set; }

            [JsonPropertyName("desktopTools")]
            public List<DesktopToolCall> DesktopToolCalls { get; set; } = new List<DesktopToolCall>();
        }

        /// <summary>
        /// One tool the server asks the desktop to run; Arguments is passed unchanged to
        /// ExecuteTool.
        /// </summary>
        public class DesktopToolCall
        {
            [JsonPropertyName("callId")]
            public string CallId { get; set; } = string.Empty;

            [JsonPropertyName("name")]
            public string Name { get; set; } = string.Empty;

            [JsonPropertyName("arguments")]
            public JsonElement Arguments { get; set; }

            [JsonPropertyName("additionalProperties")]
            public JsonElement? AdditionalProperties { get; set; }
        }

        /// <summary>
        /// Payload of a complete event.
        /// </summary>
        public class FinalResponse
        {
            [JsonPropertyName("usage")]
            public UsageData? Usage { get; set; }

            [JsonPropertyName("output")]
            public string Output { get; set; } = string.Empty;

            [JsonPropertyName("model")]
            public string Model { get; set; } = string.Empty;

            [JsonPropertyName("threadId")]
            public string? ThreadId { get; set; }
        }

        /// <summary>
        /// Credit and token figures, each optional.
        /// </summary>
        public class UsageData
        {
            [JsonPropertyName("creditsUsed")]
            public int? CreditsUsed { get; set; }
            /// <summary>
            /// With no JsonPropertyName these bind by property name: exact case under the default
            /// options used by the complete and error handlers, any case under the case-insensitive
            /// options used for handoffs.
            /// </summary>
            public int? inputTokens { get; set; }
            public int? contextLength { get; set; }

            public ChatUsage? chatUsage { get; set; }
        }

        /// <summary>
        /// Bound through the record's constructor, whose parameter names match the JSON names.
        /// </summary>
        public record ChatUsage(
    int inputTokens,
    int outputTokens,
    int totalTokens,
    int cachedInputTokens,
    int reasoningTokens);

        /// <summary>
        /// One chat or UI line; only Content and Additional raise PropertyChanged, so only those
        /// refresh live in bound views, as with the waiting counter and the done marks.
        /// </summary>
        public class MessageData : INotifyPropertyChanged
        {
            private string _content = string.Empty;

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the name of the setter's property.
            /// </summary>
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Values used in this code are user, assistant, tool and update.
            /// </summary>
            public string Role { get; set; } = "user";

            public MessageType Type { get; set; }

            public string Content
            {
                get => _content;
                set
                {
                    _content = value;
                    NotifyPropertyChanged();
                }
            }

            public int CreditsUsed { get;set; }

            /// <summary>
            /// Ties a tool result to the call it answers.
            /// </summary>
            public string CallId { get; set; }
            public string? Name { get; set; }

            private string additional = string.Empty;

            public string Additional
            {
                get => additional;
                set
                {
                    additional = value;
                    NotifyPropertyChanged();
                }
            }

            /// <summary>
            /// Status, Error and Waiting mark transient lines that ClearStatusMessages removes.
            /// </summary>
            public enum MessageType
            {
                Message,
                ToolCall,
                Status,
                Error,
                Complete,
                Waiting
            }
        }

        /// <summary>
        /// Property initializers read app state when the request is constructed, so a request built
        /// before a settings or document change still carries the earlier values.
        /// </summary>
        public class ChatCompletionRequest
        {
            /// <summary>
            /// Set by ProcessChatTurnAsync after a force-answer cancel.
            /// </summary>
            public bool AnswerNow { get; set; }
            public string Version { get; set; } = Assembly.GetEntryAssembly().GetName().Version.ToString();

            public string GuidSE8 { get; set; } = ToolkitFunctions.SE8(Settings.Default.guid,true);
            public string CodeSE8 { get; set; } = ToolkitFunctions.SE8(AIObjects.SpannerApp.AIaccessCode, true);
            /// <summary>
            /// Index of the model selected when the request is built.
            /// </summary>
            public int ModelIndex { get; set; } = AIObjects.SpannerApp.AImodelIndex;

            public List<MessageData> Messages { get; set; } = new List<MessageData>();

            // Uses lightweight DTOs instead of full objects
            public AiDataTransferModels.DocumentContext? DocumentContext { get; set; } = AIObjects.SpannerApp.SelectedDocument == null ? null : new AiDataTransferModels.DocumentContext();
            public AiDataTransferModels.ApplicationContext? ApplicationContext { get; set; } = new AiDataTransferModels.ApplicationContext();

            /// <summary>
            /// Starts from the app's current thread id; ProcessChatTurnAsync updates it after each
            /// handoff and a history resend clears it.
            /// </summary>
            public string? ThreadId { get; set; } = AIObjects.SpannerApp.aIThreadID;

            // Prompts now sent as string 
            public string? MerchandisingRules { get; set; } = Settings.Default.AIMerchandisingRules.Count > 0 ? AIObjects.SpannerApp.AIMerchandisingRules[AIObjects.SpannerApp.SelectedAIRuleIndex].String2 : string.Empty;

            // Additional model options
            public Dictionary<string, string> ModelOptions { get; set; } = AIObjects.SpannerApp.AIModelOptions.Select(sss => new KeyValuePair<string, string>(sss.String1, sss.String2)).ToDictionary();
        }
        /// <summary>
        /// Fetches system instructions and tool schemas and caches them on SpannerApp; returns true
        /// when stored, false on a non-success status or any exception, deserialization failures
        /// included.
        /// </summary>
        private static async Task<bool> GetSetAPIMetaData()
        {
            try
            {
                var validationCheck = new Dictionary<string, string>
                    {
                        { "guid-se8", ToolkitFunctions.SE8(Settings.Default.guid, true) },
                        { "code-se8", ToolkitFunctions.SE8(AIObjects.SpannerApp.AIaccessCode, true)},
                        {"version", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "2.4.1.3"}
                    };

                var response = await App.AiWebClient.PostAsync($"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-get-sytem-instructions-tools-schema", new FormUrlEncodedContent(validationCheck));

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();

                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };

                    SpannerApp.aiServiceMetadata =
                        JsonSerializer.Deserialize<AiDataTransferModels.AiServiceMetadata>(
                            responseJson,
                            options);
                    
                    return true;
                }

                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the reply only when it is a non-negative integer; a negative or non-numeric
        /// reply, an error status or an exception all give 0.
        /// </summary>
        public static async Task<int> GetRemainingCredits()
        {

            try
            {
                var validationCheck = new Dictionary<string, string>
                    {
                        { "code-se8", ToolkitFunctions.SE8(AIObjects.SpannerApp.AIaccessCode, true)},
                        {"guid-se8",ToolkitFunctions.SE8(Settings.Default.guid,true) }
                    };

                var response = await App.WebClient.PostAsync($"{AIObjects.SpannerApp.AIAPIBaseUrl}/ai-credit-check", new FormUrlEncodedContent(validationCheck));
                var result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode && int.TryParse(result, out int creditCount) && creditCount >= 0)
                {
                    return creditCount;
                }
                else
                {
                    return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Only logs when AILogDays is above zero; copies to the network when the oldest local row
        /// is older than HoldLocalAILogs minutes and that setting is above zero, so with 60 and an
        /// oldest row 90 minutes old the logs are copied.
        /// </summary>
        public static async Task LogAIUsage(int creditsUsed)
        {
            if (Settings.Default.AILogDays > 0)
            {
                DateTime oldestLocalTimestamp = await LogAIUsageLocal(creditsUsed);

                if (DateTime.UtcNow - oldestLocalTimestamp > TimeSpan.FromMinutes(Settings.Default.HoldLocalAILogs) && Settings.Default.HoldLocalAILogs>0)
                {
                    await CopyLogsToNetwork();
                }
            }
        }

        /// <summary>
        /// Only the folder of the AICentralLog setting is used; the database there is always named
        /// spannerAILog.db. Rows are copied in one transaction and the copied local rows are then
        /// deleted, with any exception swallowed.
        /// </summary>
        public static async Task CopyLogsToNetwork()
        {
            try
            {
                if (!string.IsNullOrEmpty(Settings.Default.AICentralLog))
                {
                    string? testLog = Settings.Default.AICentralLog;
                    testLog = SpannerFunctions.FilePathSubstitutions(testLog);

                    string? networkFolder = Path.GetDirectoryName(testLog);

                    // A missing or unreachable folder skips the copy and keeps the local rows for
                    // a later attempt.
                    if (Directory.Exists(networkFolder))
                    {
                        var localData = await GetLocalLogData();

                        if (localData.Count > 0)
                        {
                            var dbPath = System.IO.Path.Combine(networkFolder, "spannerAILog.db");
                            var connString = $"Data Source={dbPath};";
                            int totalInserted = 0;

                            using (var connection = new SqliteConnection(connString))
                            {
                                connection.Open();

                                using (var command = connection.CreateCommand())
                                {
                                    // The table is created if missing, so the first copy to a new
                                    // folder works.
                                    command.CommandText = "CREATE TABLE IF NOT EXISTS AIUSAGE (Code TEXT, Timestamp DATETIME, Usage INTEGER);";
                                    command.ExecuteNonQuery();
                                }

                                // Use a transaction for batch insert
                                using (var transaction = connection.BeginTransaction())
                                {
                                    // One command is reused with its parameters rebound for each
                                    // row, all inside a single commit.
                                    var command = connection.CreateCommand();
                                    command.Transaction = transaction;
                                    command.CommandText = @"
                                        INSERT INTO AIUSAGE (Code, Timestamp, Usage)
                                        VALUES (@code, @timestamp, @usage);";
                                    var codeParam = command.Parameters.Add("@code", SqliteType.Text);
                                    var timestampParam = command.Parameters.Add("@timestamp", SqliteType.Text);
                                    var usageParam = command.Parameters.Add("@usage", SqliteType.Integer);

                                    foreach (var entry in localData)
                                    {
                                        codeParam.Value = entry.code;
                                        timestampParam.Value = entry.timestamp;
                                        usageParam.Value = entry.usage;
                                        totalInserted += command.ExecuteNonQuery();
                                    }

                                    transaction.Commit();
                                }

                                // Deletes local rows up to the newest copied timestamp; rows
                                // written after GetLocalLogData read the table stay, while older
                                // rows that it filtered out are deleted too.
                                if(totalInserted > 0)
                                    await ClearLocalLog(localData.Max(ll=>ll.timestamp));
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {
                //Swallow exceptions from logging
            }
        }

        /// <summary>
        /// Deletes local rows with a timestamp at or before maxTimestamp; the comparison is made on
        /// the stored values, so it depends on both sides being written in the same form.
        /// </summary>
        public static async Task ClearLocalLog(DateTime maxTimestamp)
        {
            try
            {
                var appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dbPath = System.IO.Path.Combine(appDataRoot, "Spanner", "spannerAILog.db");

                using (var connection = new SqliteConnection($"Data Source={dbPath};"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = @"
                DELETE FROM AIUSAGE
                WHERE Timestamp <= @maxTimestamp;";

                        command.Parameters.Add("@maxTimestamp", SqliteType.Text).Value = maxTimestamp;

                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                //Swallow exceptions from logging
            }
        }

        /// <summary>
        /// Reads every local row, skipping rows with no code, no timestamp or usage of zero or
        /// less; on an error it returns whatever was read before the failure, possibly nothing.
        /// </summary>
        public static async Task<List<(string code, DateTime timestamp, int usage)>> GetLocalLogData()
        {
            var results = new List<(string code, DateTime timestamp, int usage)>();

            try
            {
                var appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dbPath = System.IO.Path.Combine(appDataRoot, "Spanner", "spannerAILog.db");
                var connString = $"Data Source={dbPath};";

                using (var connection = new SqliteConnection(connString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT Code, Timestamp, Usage FROM AIUSAGE;";

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string code = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                                DateTime timestamp = reader.IsDBNull(1) ? DateTime.MinValue : reader.GetDateTime(1);
                                int usage = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);

                                if (!string.IsNullOrEmpty(code) && timestamp > DateTime.MinValue && usage > 0)
                                {
                                    results.Add((code, timestamp, usage));
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                //Swallow exceptions from logging locally
            }

            return results;
        }

        /// <summary>
        /// Appends a row for this turn, deletes rows older than AILogDays and returns the oldest
        /// remaining timestamp. On an error or an empty table it returns the current UTC time,
        /// which gives LogAIUsage an age of zero and so no copy.
        /// </summary>
        public static async Task<DateTime> LogAIUsageLocal(int creditsUsed)
        {
            try
            {
                // The row code is the same MixString value that the relay sends as "installation".
                var code = AIObjects.SpannerApp.MixString(Convert.ToBase64String(BitConverter.GetBytes(AIObjects.SpannerApp.installationNo1 * AIObjects.SpannerApp.installationNo2)).Replace("=", string.Empty));

                var appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var dbPath = System.IO.Path.Combine(appDataRoot, "Spanner", "spannerAILog.db");

                var connString = $"Data Source={dbPath};";

                using (var connection = new SqliteConnection(connString))
                {
                    connection.Open();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "CREATE TABLE IF NOT EXISTS AIUSAGE (Code TEXT, Timestamp DATETIME, Usage INTEGER);";
                        command.ExecuteNonQuery();
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "INSERT INTO AIUSAGE (Code, Timestamp, Usage) VALUES (@code, @time, @use);";
                        command.Parameters.AddWithValue("@code", code);
                        // Rows are stamped in UTC, matching the UtcNow comparison in LogAIUsage.
                        command.Parameters.AddWithValue("@time", DateTime.UtcNow);
                        command.Parameters.AddWithValue("@use", creditsUsed);
                        command.ExecuteNonQuery();
                    }

                    using (var command = connection.CreateCommand())
                    {
                        // With AILogDays at 30 the modifier is "-30 days", and rows older than
                        // thirty days before SQLite's current UTC time are removed.
                        command.CommandText = "DELETE FROM AIUSAGE WHERE Timestamp < datetime('now', @age);";
                        command.Parameters.AddWithValue("@age", $"-{Settings.Default.AILogDays} days");
                        command.ExecuteNonQuery();
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT MIN(Timestamp) FROM AIUSAGE;";
                        object? oldest = command.ExecuteScalar();
                        if (oldest != null && oldest != DBNull.Value)
                            return Convert.ToDateTime(oldest);
                    }
                }
            }
            catch
            {
                //Swallow exceptions from logging locally
            }

            return DateTime.UtcNow;
        }

        /// <summary>
        /// Turns the newServerMessages array of a complete or handoff payload into chat log
        /// entries; any other event, or a payload without the array, gives an empty list.
        /// </summary>
        public static List<MessageData> ExtractServerMessages(SseEvent? sseEvent)
        {
            var newMessages = new List<MessageData>();

            // Only complete and handoff events send back a list of the new chat log items
            if (sseEvent == null || (sseEvent.Type != "complete" && sseEvent.Type != "handoff"))
                return newMessages;

            // Pull the array of messages out of the payload sent by the server
            if (sseEvent.Payload.TryGetProperty("newServerMessages", out var serverMsgsElement) &&
                serverMsgsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var msgElement in serverMsgsElement.EnumerateArray())
                {
                    // Default to "assistant"
                    string role = "assistant";
                    // Roles are stored in lowercase and default to assistant when absent.
                    if (msgElement.TryGetProperty("Role", out var roleProp) && roleProp.ValueKind == JsonValueKind.String)
                    {
                        // Consistently store roles as lowercase ("user", "assistant")
                        role = roleProp.GetString()?.ToLower() ?? "assistant";
                    }

                    // A message with no Contents array is kept as an empty Message.
                    var newMsg = new MessageData
                    {
                        Role = role,
                        Type = MessageData.MessageType.Message,
                        Content = string.Empty,
                        CreditsUsed = 0
                    };

                    // Microsoft Agent Framework messages store output under "Contents"
                    if (msgElement.TryGetProperty("Contents", out var contentsProp) && contentsProp.ValueKind == JsonValueKind.Array)
                    {
                        bool hasToolCall = false;
                        string textContent = string.Empty;

                        foreach (var contentItem in contentsProp.EnumerateArray())
                        {
                            // Content items without a $type are skipped.
                            if (contentItem.TryGetProperty("$type", out var typeProp))
                            {
                                string contentType = typeProp.GetString() ?? string.Empty;

                                // A function call or result makes this a tool message
                                if (contentType == "functionCall" || contentType == "functionResult")
                                {
                                    hasToolCall = true;
                                    // The first function call or result makes the whole message a
                                    // tool message, and any text gathered so far is replaced by
                                    // the raw array below.
                                    break;
                                }

                                // Extract native text chunks from server memory payload
                                if (contentType == "text" && contentItem.TryGetProperty("Text", out var actualText))
                                {
                                    // Text parts are joined with no separator.
                                    textContent += actualText.GetString();
                                }
                            }
                        }

                        // Classify it cleanly based on active content components
                        if (hasToolCall)
                        {
                            newMsg.Type = MessageData.MessageType.ToolCall;
                            // Keep the raw array text data
                            newMsg.Content = contentsProp.GetRawText();
                        }
                        else
                        {
                            newMsg.Type = MessageData.MessageType.Message;
                            newMsg.Content = textContent;
                        }
                    }

                    newMessages.Add(newMsg);
                }
            }

            return newMessages;
        }
    }
}
