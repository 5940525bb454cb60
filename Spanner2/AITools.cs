using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Spanner2
{
    /// <summary>
    /// Tools and related functions
    /// </summary>
    public static partial class AiTools
    {
        /// <summary>
        /// Where the parameters of each demand-model Action are described
        /// </summary>
        const string DemandModelGuide = "GetGuide 'Demand Model' has the parameters of each Action.";

        /// <summary>
        /// How a demand-model rule is written
        /// </summary>
        const string DemandRuleHint = "A rule is written as in a calculated classification's formula (GetGuide 'Product Data'), e.g. Segment = \"Lager\" or Brand in (\"A\", \"B\").";

        /// <summary>
        /// How strengths are typed, and that a build works them out from the data
        /// </summary>
        const string DemandStrengthsNotHere = "DefaultStrength, Strengths and RemoveValues are typed with Action 'Edit', or in a build of a document with no substitute data: this build works the strengths out from the data";

        /// <summary>What a strength means and where strengths come from</summary>
        const string DemandStrengthsNote = "Strength = how far a product with the To value stands in for one with the From value: 1 = as well as a product with the same value, 0 = not at all. The similarity of two products multiplies the strengths of the segment's attributes, each raised to the power of its weight. Strengths come from the substitute data when a model is built; the user can also type them, and add or remove values, in the Demand Model editor (this tool cannot).";

        /// <summary>The colour an unverified product is flagged with</summary>
        public const string UnverifiedProductColour = "#FFFFD700";

        /// <summary>Up to how many collision records are listed</summary>
        const int ClashListLimit = 30;

        /// <summary>Longest CE → DWG dimension comparison listing</summary>
        const int DimensionComparisonRowLimit = 300;

        /// <summary>No file has been picked yet</summary>
        const string NoPromptedFile = "No file has been picked with PromptUserForFile (or the user cancelled it), so '<prompt>' can't be used: call PromptUserForFile first, or give the file's path.";

        /// <summary>Whether a window is enabled</summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool IsWindowEnabled(nint hWnd);

        /// <summary>Whether a window is visible</summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool IsWindowVisible(nint hWnd);

        /// <summary>Walks every top-level window a thread created</summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool EnumThreadWindows(uint threadId, EnumThreadWindowsProc callback, nint lParam);

        /// <summary>A window's title text</summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int GetWindowText(nint hWnd, StringBuilder text, int maxCount);

        /// <summary>The calling thread's ID</summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        /// <summary>Information on the sync root a path lies in</summary>
        [System.Runtime.InteropServices.DllImport("cldapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int CfGetSyncRootInfoByPath(string filePath, int infoClass, [System.Runtime.InteropServices.Out] byte[] infoBuffer, uint infoBufferLength, out uint returnedLength);

        /// <summary>
        /// Validates that the user's AI permissions (the settings in AiDataTransferModels.AiPermissions) allow a kind of action, and the refusal message the assistant gets when they don't — null when they do.
        /// </summary>
        /// <param name="permission">The kind of action, as an AiTools.AiPermission flag</param>
        /// <param name="what">The action, verbed, e.g. "adding product-image files locally" — defaults to the permission's own wording</param>
        /// <param name="alternative">Wording with an option that was allowed and should be used instead</param>
        /// <returns>The refusal message — "Refused: ..." — or null when the action is allowed</returns>
        public static string AiPermissionRefusal(AiPermission permission, string? what = null, string alternative = "")
        {
            // A fresh AiPermissions is created on each call, so it reflects whatever it reads when
            // constructed.
            AiDataTransferModels.AiPermissions permissions = new AiDataTransferModels.AiPermissions();
            (bool allowed, string gist, string noun, string doThis) = permission switch
            {
                AiPermission.ReadSettings => (permissions.ReadSettings, SpannerLanguage.Read, SpannerLanguage.Settings, "reading Spanner settings"),
                AiPermission.WriteSettings => (permissions.WriteSettings, SpannerLanguage.Add, SpannerLanguage.Settings, "adding or changing Spanner settings"),
                AiPermission.DeleteSettings => (permissions.DeleteSettings, SpannerLanguage.Delete, SpannerLanguage.Settings, "deleting or replacing Spanner settings"),
                AiPermission.ReadFiles => (permissions.ReadFiles, SpannerLanguage.Read, SpannerLanguage.Files, "reading files"),
                AiPermission.WriteFiles => (permissions.WriteFiles, SpannerLanguage.Write, SpannerLanguage.Files, "writing or editing files"),
                AiPermission.DeleteFiles => (permissions.DeleteFiles, SpannerLanguage.Delete, SpannerLanguage.Files, "deleting files"),
                AiPermission.SearchLocalDirectories => (permissions.SearchLocalDirectories, SpannerLanguage.Search, $@"C:\ {SpannerLanguage.Directory}", "searching folders on this PC"),
                AiPermission.WebSearch => (permissions.WebSearch, SpannerLanguage.Search, SpannerLanguage.Net, "searching the web or reading from it"),
                _ => (permissions.SearchNetworkDirectories, SpannerLanguage.Search, $@"{SpannerLanguage.Net} {SpannerLanguage.Directory}", "searching network folders")
            };

            if(allowed)
                return null;

            string permissionName = $@"{SpannerLanguage.Permissions}: {gist} {noun}";
            // The alternative is appended right after the closing parenthesis and period, so it
            // should begin with a space.
            return $@"Refused: the user's AI permissions in Spanner don't allow {what ?? doThis} ('{permissionName}' is off).{alternative} If the task needs it, tell the user they can turn on '{permissionName}' in Spanner's AI settings.";
        }

        /// <summary>
        /// Runs a tool method with the call's arguments, passing the call's CallID when its second parameter is a string, and the additional argument when there is one
        /// </summary>
        /// <param name="toolName">The tool's name, for the error when it isn't found</param>
        /// <param name="arguments">The call's Arguments</param>
        /// <param name="method">The AiTools method to run, or null when the tool isn't there</param>
        /// <param name="additional">An extra argument for the method, or null</param>
        /// <param name="callID">The call's CallID</param>
        /// <returns>The tool's result, or an error or a refusal</returns>
        public static string ExecuteTool(string toolName, JsonElement arguments, MethodInfo? method, object? additional = null, string callID = "")
        {
            if(method is null)
                return "error: " + toolName + " not found";

            // The open-dialog check runs before the permission checks, so while a dialog is open a
            // change-making call is answered with the dialog refusal even when a permission would
            // also refuse it.
            if(DialogOpenRefusal(method.Name, arguments) is string refusal)
                return refusal;

            // A method can carry several RequiresAiPermission attributes; the first one that
            // refuses ends the call, and the tool doesn't run.
            foreach(RequiresAiPermissionAttribute check in method.GetCustomAttributes<RequiresAiPermissionAttribute>())
                if(AiPermissionRefusal(check.Permission) is string permissionRefusal)
                    return permissionRefusal;

            ParameterInfo[] params_ = method.GetParameters();
            List<object?> args = [arguments];
            if(!String.IsNullOrEmpty(callID) && params_.Length > 1 && params_[1].ParameterType == typeof(String))
                args.Add(callID);
            if(additional is not null)
                args.Add(additional);
            // Binding is positional: the call's Arguments is always first, then the CallID only
            // when the second parameter is a string, then the additional argument. Trailing
            // optional parameters are filled with Type.Missing so that Invoke uses their defaults;
            // without it, Invoke throws a parameter count mismatch.
            while(args.Count < params_.Length && params_[args.Count].IsOptional)
                args.Add(Type.Missing);
            try
            {
                // An exception thrown inside the tool reaches here wrapped in a
                // TargetInvocationException, so its Message is the wrapper's text rather than the
                // tool's own.
                return (String)method.Invoke(null, args.ToArray())!;
            }
            catch(Exception exception)
            {
                return exception.Message;
            }
        }

        /// <returns>The open modal dialog — the window a .NET ShowDialog is running — or null when none is</returns>
        internal static Window? ModalDialog() => ShowingAsDialog != null ? Application.Current.Windows.OfType<Window>().LastOrDefault(w => w != AiDataTransferModels.SpannerApp?.Main && ShowingAsDialog.GetValue(w) is true) : null;

        /// <returns>Whether the main window is disabled, as it is while a message box or another modal window is open over it</returns>
        internal static bool MainWindowDisabled()
        {
            nint mainHandle = AiDataTransferModels.SpannerApp?.Main is null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(AiDataTransferModels.SpannerApp.Main).Handle;
            return mainHandle != IntPtr.Zero && !IsWindowEnabled(mainHandle);
        }

        /// <summary>OpenDialogName names the window open for the user: a visible, enabled window of the UI thread (a Spanner window other than the main, chat and image-suggestion windows, or a native window with a title), else the modal dialog with where it is</summary>
        private static string OpenDialogName()
        {
            string? found = null;
            Assembly spanner = typeof(AiTools).Assembly;
            // The callback returns false to stop the walk at the first window that names the
            // dialog; a true return means skip this window and keep looking.
            EnumThreadWindows(GetCurrentThreadId(), (hWnd, _) =>
            {
                if(!IsWindowVisible(hWnd) || !IsWindowEnabled(hWnd))
                    return true;

                if(HwndSource.FromHwnd(hWnd) is HwndSource source)
                {
                    // The main window, the chat and image-suggestion windows stay enabled and
                    // visible beside a dialog, so they are skipped. So is any window whose type
                    // comes from another assembly.
                    if(source.RootVisual is not Window window || window == AiDataTransferModels.SpannerApp?.Main || window is AiChatX or ProductImageSuggestionsWindow || window.GetType().Assembly != spanner)
                        return true;

                    // An untitled window is named from its type: a space goes between each
                    // lower-case letter and the capital after it, so a type named PlanogramEditor
                    // gives "Planogram Editor".
                    found = String.IsNullOrWhiteSpace(window.Title) ? Regex.Replace(window.GetType().Name, @"(?<=[a-z])(?=[A-Z])", " ") : window.Title.Trim();
                    return false;
                }

                // A 256-character buffer is enough for a title; GetWindowText truncates anything
                // longer.
                StringBuilder text = new StringBuilder(256);
                if(GetWindowText(hWnd, text, text.Capacity) > 0 && !String.IsNullOrWhiteSpace(text.ToString()))
                {
                    found = text.ToString().Trim();
                    return false;
                }

                return true;
            }, IntPtr.Zero);
            if(found != null)
                return found;

            Window? dialog = ModalDialog();
            if(dialog is null)
                return null;

            string name = String.IsNullOrWhiteSpace(dialog.Title) ? Regex.Replace(dialog.GetType().Name, @"(?<=[a-z])(?=[A-Z])", " ") : dialog.Title.Trim();
            // The dialog counts as on screen when its rectangle overlaps the virtual screen (all
            // monitors) at all; touching an edge doesn't count.
            bool onScreen = dialog.IsVisible && SystemParameters.VirtualScreenLeft < dialog.Left + dialog.ActualWidth && dialog.Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth && SystemParameters.VirtualScreenTop < dialog.Top + dialog.ActualHeight && dialog.Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
            // Checked in order, so a hidden dialog is reported as hidden even if it is also
            // minimised or off screen. "behind another window" is what remains once nothing else
            // explains why the user can't see it.
            string position = !dialog.IsVisible ? "hidden" : dialog.WindowState == WindowState.Minimized ? "minimised" : !onScreen ? "off screen" : !dialog.IsEnabled ? "disabled" : "behind another window";
            return $@"{name} ({dialog.GetType().Name}, {position})";
        }

        /// <summary>DialogOpenRefusal holds back a change-making call while there's a Spanner window open for the user to act on, so the change can't be lost or clash with what they're doing — the calls that don't change anything, and the automation commands that only change what the user is looking at, still run</summary>
        /// <param name="toolName">The tool's name</param>
        /// <param name="arguments">The call's Arguments</param>
        /// <returns>The refusal the assistant gets, or null when the call may run</returns>
        private static string? DialogOpenRefusal(string toolName, JsonElement arguments)
        {
            // These calls never wait on the UI thread. Everything else goes through the check
            // below, including any DemandModel call that DemandModelReadOnly doesn't pass.
            if(ToolsWhileDialogOpen.Contains(toolName) || toolName == nameof(RunAutomationCommands) && OnlyViewAutomationCommands(arguments) || String.Equals(toolName, nameof(DemandModel), StringComparison.OrdinalIgnoreCase) && DemandModelReadOnly(arguments))
                return null;

            // The check runs on the UI thread, waiting at most five seconds; if it fails, the call runs
            string? dialog = null;
            bool blocked = false;
            bool modal = false;
            bool Check()
            {
                modal = ModalDialog() != null;
                // A message box disables the main window without being a .NET ShowDialog window,
                // so a disabled main window counts as blocking even when ModalDialog finds
                // nothing.
                if(!modal && !MainWindowDisabled())
                    return false;

                // The name may still be null here (no window was found to name), so blocked can be
                // true while dialog is null. The wording below falls back on modal to tell a
                // dialog from a message box.
                dialog = OpenDialogName();
                return true;
            }

            try
            {
                // Invoking the dispatcher from its own thread would run Check inline anyway. The
                // five-second timeout applies only when the call comes from another thread, and a
                // timeout or any other exception lets the call run instead of refusing it.
                if(Application.Current.Dispatcher.CheckAccess())
                    blocked = Check();
                else
                    blocked = Application.Current.Dispatcher.Invoke<bool>(Check, System.Windows.Threading.DispatcherPriority.Send, System.Threading.CancellationToken.None, TimeSpan.FromSeconds(5));
            }
            catch { return null; }

            if(!blocked)
                return null;

            string possibly = dialog != null ? @$"the '{dialog}' window" : modal ? "a dialog window (Spanner couldn't read its title; it may be behind another window or on another screen)" : "a message box (Spanner's main window is disabled; the message may be behind another window or on another screen)";
            return $@"Not run: Spanner has {possibly} open and waiting for the user, and a change made now could be lost or clash with it when it closes. " +
                   $@"Only tools that read, and automation commands that change only the view, run while it's open. Ask the user to finish with it and close it " +
                   $@"(Alt+Tab or the Spanner taskbar button shows it), then call {toolName} again.";
        }

        /// <summary>Whether RunAutomationCommands' batch is nothing but commands that only change what the user is looking at</summary>
        /// <param name="arguments">The call's Arguments</param>
        /// <returns>Whether the batch contains a command and every command in it is a view-only one</returns>
        private static bool OnlyViewAutomationCommands(JsonElement arguments)
        {
            try
            {
                JsonElement commands = arguments;
                // The batch may be the bare array or an object with a commands (or Commands)
                // property. An object with neither counts as not view-only, which holds the call
                // back.
                if(arguments.ValueKind == JsonValueKind.Object && !arguments.TryGetProperty("commands", out commands) && !arguments.TryGetProperty("Commands", out commands))
                    return false;

                // An empty batch is never view-only, so it is held back like a change-making one.
                if(commands.ValueKind != JsonValueKind.Array || commands.GetArrayLength() == 0)
                    return false;

                Dictionary<string, AutomationCommandInfo> catalogue = AutomationCommandLookup();
                foreach(JsonElement entry in commands.EnumerateArray())
                {
                    if(entry.ValueKind != JsonValueKind.Object)
                        return false;

                    // CommandName is matched case-insensitively, and when it appears more than
                    // once the last string value wins.
                    string? name = entry.EnumerateObject().Where(p => p.Name.Equals("CommandName", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String).Select(p => p.Value.GetString()!).LastOrDefault();

                    // A command with no name, an unknown one or 'Load Images' makes the batch count as changing
                    if(name == null || name == "Load Images" || !catalogue.TryGetValue(name, out AutomationCommandInfo? command) || command.Effect != AutomationEffect.View)
                        return false;
                }

                return true;
            }
            catch { return false; }
        }

        /// <param name="topicsJson">A JSON object of each topic's key and content</param>
        public static string GuideFromMetadata(string topicsJson, JsonElement arguments)
        {
            Dictionary<string, string> topics;
            // Only malformed JSON is caught. A JSON null gives an empty topic set, and then there
            // is no index to return.
            try { topics = JsonSerializer.Deserialize<Dictionary<string, string>>(topicsJson) ?? new(); } catch(JsonException) { return "The guide could not be read; call get_spanner_tools again."; }

            // The index is under the empty key
            topics.TryGetValue(string.Empty, out string? index);

            List<string> names = new();
            if(arguments.ValueKind == JsonValueKind.Object)
                foreach(JsonProperty property in arguments.EnumerateObject().Where(p => p.Name.StartsWith("Topic", StringComparison.OrdinalIgnoreCase)))
                    if(property.Value.ValueKind == JsonValueKind.String)
                        names.Add(property.Value.GetString()!);
                    else if(property.Value.ValueKind == JsonValueKind.Array)
                        names.AddRange(property.Value.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));
            // A name with no letter or digit can't match a key, so it is dropped here instead of
            // being reported as unknown.
            names = names.Where(a => a != null && a.Any(char.IsLetterOrDigit)).ToList();
            // With no usable topic names, the index (the value under the empty key) is the reply.
            if(names.Count == 0)
                return index!;

            List<string> replies = new();
            List<string> unknown = new();
            foreach(string name in names)
            {
                // A name is matched by its letters and digits in lower case: exactly, or as the prefix of a single topic's key
                string id = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                // The empty key (the index) is excluded so a prefix can never pick it. Keys are
                // compared ordinally, so a key with capitals or punctuation can only be reached by
                // a prefix of its lower-case, alphanumeric start.
                List<string> matches = topics.Keys.Where(k => k.Length > 0 && k.StartsWith(id)).ToList();
                // An exact key beats prefixes. A prefix that fits two or more keys, such as "p"
                // for "products" and "planograms", is treated as unknown.
                string? match = topics.ContainsKey(id) ? id : matches.Count == 1 ? matches[0] : null;
                if(match is null)
                    unknown.Add(name);
                else if(!replies.Contains(topics[match]))
                    replies.Add(topics[match]);
            }

            if(unknown.Count > 0)
                replies.Add("No topic " + String.Join(", ", unknown.Select(u => "'" + u + "'")) + ". " + index!);

            return String.Join("\n\n---\n\n", replies);
        }

        /// <summary>Answers get_spanner_tool_schema with the JSON Schemas of the tools asked for (from the agent metadata's Tools), with the names not found listed after them</summary>
        /// <param name="arguments">Arguments with a ToolNames array</param>
        /// <returns>The JSON Schemas, or what's missing</returns>
        public static string GetToolSchema(JsonElement arguments)
        {
            List<AiDataTransferModels.SpannerToolDefinition>? catalogue = AiDataTransferModels.SpannerApp.aiServiceMetadata?.Tools;
            if(catalogue == null)
                return "Tool metadata not loaded: call get_spanner_tools first.";

            List<string> asked = new();
            if(arguments.ValueKind == JsonValueKind.Object && (arguments.TryGetProperty("ToolNames", out JsonElement names) || arguments.TryGetProperty("toolNames", out names)) && names.ValueKind == JsonValueKind.Array)
                asked = names.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList();

            if(asked.Count == 0)
                return "No ToolNames supplied.";

            List<AiDataTransferModels.SpannerToolDefinition?> found = asked.Select(name => catalogue.FirstOrDefault(t => String.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))).ToList();
            // found lines up with asked by position, so found[i] is null exactly when asked[i] has
            // no definition.
            List<string> missing = asked.Where((name, i) => found[i] == null).ToList();
            // Tools that were found keep the order they were asked in; names are matched without
            // regard to case.
            string schemas = JsonSerializer.Serialize(found.Where(t => t != null).Select(t => new { name = t!.Name, inputSchema = t.InputSchema }), AIObjects.McpJsonOptions);
            if(missing.Count != 0)
                schemas += "\nNot found: " + String.Join(", ", missing);
            return schemas;
        }

        public static string ObjectID(object obj)
        {
            // Only documents get a prefix: a document with id 7 gives "D7". Every other kind
            // returns its own ID as it stands, and any other object gives an empty string.
            if(obj is DocumentObj)
                return $"D{((DocumentObj)obj).id}";
            if(obj is ProductObj)
                return ((ProductObj)obj).ID;
            if(obj is PlanogramObj)
                return ((PlanogramObj)obj).ID;
            if(obj is BayObj)
                return ((BayObj)obj).ID;
            if(obj is FittingObj)
                return ((FittingObj)obj).ID;
            if(obj is PositionObj)
                return ((PositionObj)obj).ID;
            if(obj is PointOfSaleObj)
                return ((PointOfSaleObj)obj).ID;
            return String.Empty;
        }
    }
}
