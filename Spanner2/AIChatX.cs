/*
 * Runs a chat window that sends the typed prompt, plus any attached file paths, through AIObjects
 * and shows the messages collected in SpannerApp.AIUIMessages. The conversation history, thread
 * ID, the running request's CancellationTokenSource, attachments and model options all live on the
 * shared SpannerApp rather than on the window. Each handler reads and replaces that shared state,
 * and closing the window clears the chat and attachments. Two window hooks re-enable this window
 * and raise it to Topmost while it is disabled and AiTools.ModalDialog() returns something, then
 * lower it when the main window is enabled again. Model details and credits load in the background
 * at construction and are refreshed from the menu and button handlers.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Spanner2
{
    /// <summary>
    /// Interaction logic for AiChatX.xaml
    /// </summary>
    public partial class AiChatX : Window
    {
        public AppObj SpannerApp => MainWindow.SharedApp;

        public AiChatX()
        {
            InitializeComponent();
            // Window_Closing removes this handler; otherwise the shared collection would keep a
            // reference to the closed window and keep calling into it.
            SpannerApp.AIUIMessages.CollectionChanged += ChatMessages_CollectionChanged;
            // Both loads run on the thread pool and are not awaited. Each swallows its own
            // exceptions, so a failed load leaves the previous model name, options or credit value
            // in place.
            _ = Task.Run(UpdateModelDetails);
            _ = Task.Run(GetRemainingCredits);
        }

        //#######################################################
        /// <summary>
        /// this section makes sure the window and data entry tasks remain active no matter what windows user opens
        /// </summary>

        private const int WM_ENABLE = 0x000A;
        /// <summary>
        /// This GetWindow command returns an enabled popup owned by the window, or the window
        /// itself when it owns none; EnableDuringDialog depends on that second case.
        /// </summary>
        private const uint GW_ENABLEDPOPUP = 6;

        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        /// <summary>
        /// True only while EnableDuringDialog has raised Topmost itself, so DialogsClosed never
        /// lowers a Topmost that was set elsewhere.
        /// </summary>
        private bool inFrontOfDialog;
        /// <summary>
        /// Kept so OnClosed can remove the hook; otherwise the main window would keep calling
        /// MainWindowEnabled after this window has gone.
        /// </summary>
        private HwndSource? mainSource;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The hooks need window handles, which exist only from OnSourceInitialized onward, so
            // they cannot be added in the constructor.
            if (PresentationSource.FromVisual(this) is HwndSource source)
            {
                source.AddHook(KeepUsableDuringDialogs);
            }

            if (SpannerApp?.Main is not null)
            {
                if (PresentationSource.FromVisual(SpannerApp.Main) is HwndSource primary)
                {
                    mainSource = primary;
                    mainSource.AddHook(MainWindowEnabled);
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            mainSource?.RemoveHook(MainWindowEnabled);
            mainSource = null;

            base.OnClosed(e);
        }

        /// <summary>
        /// Acts only when the main window is enabled (WM_ENABLE with a non-zero wParam) while this
        /// window is raised. Returning zero and leaving handled false lets the main window process
        /// the message as usual.
        /// </summary>
        private nint MainWindowEnabled(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_ENABLE && wParam != IntPtr.Zero)
            {
                if (inFrontOfDialog)
                {
                    // Deferred at Background priority so that DialogsClosed runs after the main
                    // window's enable message has been processed.
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DialogsClosed));
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Acts when this window itself is disabled (WM_ENABLE with a zero wParam). It queues a
        /// re-enable and does not mark the message handled.
        /// </summary>
        private nint KeepUsableDuringDialogs(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_ENABLE && wParam == IntPtr.Zero)
            {
                // The re-enable is queued rather than done inline so that it runs after the call
                // that disabled the window has finished.
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        EnableDuringDialog(hwnd);
                    }));
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Re-enables the window and raises it. This happens only when the window is loaded,
        /// AiTools.ModalDialog() returns something, and the window owns no enabled popup of its
        /// own. Any exception is swallowed.
        /// </summary>
        private void EnableDuringDialog(nint hwnd)
        {
            try
            {
                if (!IsLoaded)
                {
                    return;
                }

                if (AiTools.ModalDialog() is null)
                {
                    return;
                }

                // A handle other than hwnd means this window owns an open popup of its own, so the
                // window is left as it is.
                nint popup = GetWindow(hwnd, GW_ENABLEDPOPUP);
                if (popup != IntPtr.Zero && popup != hwnd)
                {
                    return;
                }

                EnableWindow(hwnd, true);

                // Topmost is set and recorded only when it was off, so a window that was already
                // topmost is never lowered later by DialogsClosed.
                if (!Topmost)
                {
                    Topmost = true;
                    inFrontOfDialog = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lowers Topmost again only if this code raised it and AiTools.ModalDialog() now returns
        /// null. Otherwise the window stays on top until a later enable message.
        /// </summary>
        private void DialogsClosed()
        {
            if (!inFrontOfDialog)
            {
                return;
            }

            if (AiTools.ModalDialog() is not null)
            {
                return;
            }

            inFrontOfDialog = false;
            Topmost = false;
        }

        //###################################################################################



        public void ChatMessages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                // InvokeAsync also moves the scroll onto the UI thread when the collection changes
                // from another thread.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    // Relies on the ItemsControl template having a Border as its first visual
                    // child with a ScrollViewer directly inside it; with any other template
                    // nothing scrolls.
                    if (VisualTreeHelper.GetChild(ItemsControl_AIMessages, 0) is Border border)
                        if (border.Child is ScrollViewer scrollViewer)
                            scrollViewer.ScrollToBottom();
                }, DispatcherPriority.Loaded);// Ensures UI has updated before scrolling
            }
        }

        private async void MenuItem_SelectAIModel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The index is compared before and after selection so that model details are
                // fetched again only when the chosen model actually changed.
                int indexB4 = SpannerApp.AImodelIndex;

                await AIObjects.SelectModel();

                if (indexB4 != SpannerApp.AImodelIndex)
                {
                    await UpdateModelDetails();
                }
            }
            catch (Exception ex)
            {
                SpannerApp?.ProcessError(ex);
            }
        }

        private void ToolTip_AIModel_Opened(object sender, RoutedEventArgs e)
        {
            TextBlock? tblk;
            try
            {
                if (sender is ToolTip tooltip)
                    if (tooltip.Content is TextBlock tb)
                    {
                        tblk = tb;
                        // A placeholder is shown at once and replaced asynchronously. If the
                        // lookup returns null, the placeholder stays.
                        tblk.Text = $"{SpannerLanguage.Please} {SpannerLanguage.Wait}";
                        _ = Task.Run(() => SetAiModelTooltipContents(tblk));
                    }
            }
            catch (Exception ex)
            {
                SpannerApp?.ProcessError(ex);
            }
        }

        /// <summary>
        /// Runs on the thread pool, so the TextBlock is only touched through the application
        /// dispatcher. The text comes from the details of the current SpannerApp.AImodelIndex.
        /// </summary>
        private async Task SetAiModelTooltipContents(TextBlock tblk)
        {
            try
            {
                if (tblk is not null)
                {
                    AiDataTransferModels.BasicModelConfig? details = await AIObjects.GetModelDetails(SpannerApp.AImodelIndex);
                    if (details is not null)
                    {
                        _ = Application.Current.Dispatcher.Invoke(() => tblk.Text =
                            $"{SpannerLanguage.Model}: {details.Model}\n" +
                            $"{SpannerLanguage.Provider}: {details.Route}\n" +
                            $"{SpannerLanguage.Region}: {details.Region}\n" +
                            $"{SpannerLanguage.Description}: {details.Description}");

                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp?.ProcessError(ex);
            }
        }

        private void Button_AIAnswerNowClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // This source is only cancelled here; it is neither disposed nor replaced.
                if (AIObjects.ForceAnswerNowCts != null)
                {
                    AIObjects.ForceAnswerNowCts.Cancel();
                }
            }
            catch (Exception ex)
            {
                SpannerApp?.ProcessError(ex);
            }
        }

        private void TextBox_AIChat_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (sender is TextBox tb)
                {
                    // Enter with text in the box either appends a line break (Alt held) or sends.
                    // Marking the key handled before sending keeps the TextBox from also acting on
                    // the Enter.
                    if (tb.Text.Length > 0 && e.Key == Key.Return)
                    {
                        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
                        {
                            // The break is appended to the end of the text, not inserted at the
                            // caret.
                            TextBox_AIChat.Text += "\r\n";
                        }
                        else
                        {
                            e.Handled = true;
                            // Reuses the send button's handler, so keyboard and button sends go
                            // through the same checks.
                            Button_AIChat_Click(sender, e);
                        }
                    }
                    else if (e.Key == Key.Escape)
                    {
                        // Escape cancels a running chat like the cancel button does, but it leaves
                        // status, error and waiting messages in the list.
                        if (SpannerApp is not null && SpannerApp.activeAIChats is not null && !SpannerApp.activeAIChats.IsCancellationRequested)
                        {
                            SpannerApp.activeAIChats.Cancel();
                            SpannerApp.activeAIChats.Dispose();
                            SpannerApp.activeAIChats = null;
                            SpannerApp.AIUIMessages.Add(new AIObjects.MessageData()
                            {
                                Role = "update",
                                Content = $"{SpannerLanguage.Cancel} {SpannerLanguage.by} {SpannerLanguage.User}"
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp?.ProcessError(ex);
            }
        }

        private void Button_AIChatClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ClearChat();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets the whole conversation. It stops any running request, cancels and drops
        /// clearChats, releases the thread ID through AIObjects, resets InputTokens, and then
        /// empties the local history and the displayed messages. Each source is disposed and set to
        /// null after cancelling, so later checks see no active run.
        /// </summary>
        private void ClearChat()
        {
            try
            {
                if (SpannerApp is not null && SpannerApp.activeAIChats is not null && !SpannerApp.activeAIChats.IsCancellationRequested)
                {
                    SpannerApp.activeAIChats.Cancel();
                    SpannerApp.activeAIChats.Dispose();
                    SpannerApp.activeAIChats = null;
                }

                if (SpannerApp.clearChats is not null)
                {
                    SpannerApp.clearChats.Cancel();
                    SpannerApp.clearChats.Dispose();
                    SpannerApp.clearChats = null;
                }

                if (!string.IsNullOrEmpty(SpannerApp.aIThreadID))
                {
                    AIObjects.RemoveTreadIDFromServer(SpannerApp.aIThreadID);
                    SpannerApp.aIThreadID = null;
                    SpannerApp.InputTokens = 0;
                }

                if (SpannerApp.aIChat is not null)
                    SpannerApp.aIChat.Clear();

                SpannerApp.AIUIMessages.Clear();
            }
            catch
            {
            }
        }

        private async void Button_AIChat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any run still in progress is cancelled first, even when the checks below then
                // refuse to send. Pressing send with an empty box therefore stops the current
                // answer.
                if (SpannerApp is not null && SpannerApp.activeAIChats is not null && !SpannerApp.activeAIChats.IsCancellationRequested)
                {
                    SpannerApp.activeAIChats.Cancel();
                    SpannerApp.activeAIChats.Dispose();
                    SpannerApp.activeAIChats = null;
                }

                // Sending needs a model index above zero, text in the box and credits above zero;
                // if any of these is missing, nothing is sent.
                if (SpannerApp is not null && SpannerApp.AImodelIndex > 0 && TextBox_AIChat.Text.Length > 0 && SpannerApp.AICreditsRemaining > 0)
                {
                    // Each send gets its own source with a 600-second timeout. The local copy lets
                    // the finally block tell whether this source is still the current one.
                    SpannerApp.activeAIChats = new CancellationTokenSource(TimeSpan.FromSeconds(600));
                    CancellationTokenSource thisSession = SpannerApp.activeAIChats;

                    try
                    {
                        string prompt = TextBox_AIChat.Text.Trim();
                        TextBox_AIChat.Clear();

                        // Attachments are consumed by one send. With two files, the prompt is
                        // followed by a blank line, the header line, and then one path per line.
                        if (SpannerApp.AttachedFilePaths.Count > 0)
                        {
                            prompt += "\n\nUser shared file paths:\n" + string.Join("\n", SpannerApp.AttachedFilePaths.Select(ss => ss.String1));

                            SpannerApp.AttachedFilePaths.Clear();
                        }

                        // Remove progress updates before proceeding
                        SpannerApp.AIUIMessages.Where(md => string.Equals(md.Role, "update", StringComparison.OrdinalIgnoreCase)).ToList().ForEach(md => SpannerApp.AIUIMessages.Remove(md));

                        // Created on the first send and kept on SpannerApp across turns until
                        // ClearChat clears it.
                        if (SpannerApp.aIChat == null)
                        {
                            SpannerApp.aIChat = new List<AIObjects.MessageData>(); // if we are starting a new chat
                        }

                        AIObjects.MessageData currentMessage = new()
                        { Role = "user", Content = prompt };

                        SpannerApp.aIChat.Add(currentMessage);

                        AIObjects.ChatCompletionRequest ccr;

                        // Without a thread ID the whole local history is sent; once
                        // SpannerApp.aIThreadID is set, only the new message goes out.
                        if (string.IsNullOrEmpty(SpannerApp.aIThreadID))
                        {
                            ccr = new AIObjects.ChatCompletionRequest() { Messages = [.. SpannerApp.aIChat] }; // need for first pass
                        }
                        else
                        {
                            ccr = new AIObjects.ChatCompletionRequest() { Messages = [currentMessage] };
                        }

                        await AIObjects.ProcessChatTurnAsync(ccr, thisSession.Token);
                    }
                    catch (OperationCanceledException oce)
                    {
                        // Catches both a user cancel and the 600-second timeout. Other exceptions
                        // reach the outer catch and ProcessError.
                        SpannerApp.AIUIMessages.Add(new AIObjects.MessageData()
                        {
                            Role = "update",
                            Type = AIObjects.MessageData.MessageType.Error,
                            Content = oce.Message
                        });
                    }
                    finally
                    {
                        // Escape, the cancel button or a newer send may already have disposed and
                        // replaced activeAIChats. Disposing only when it is still this session's
                        // source avoids disposing a newer run's source.
                        if (thisSession == SpannerApp.activeAIChats)
                        {
                            SpannerApp.activeAIChats.Dispose();
                            SpannerApp.activeAIChats = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SpannerApp?.ProcessError(ex);
            }
        }

        /// <summary>
        /// Unlike the startup fetch, this one reports its errors through ProcessError.
        /// </summary>
        private async void Button_RefreshCredits_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp is not null)
                    SpannerApp.AICreditsRemaining = await AIObjects.GetRemainingCredits();
            }
            catch (Exception ex)
            {
                SpannerApp?.ProcessError(ex);
            }
        }

        private void Button_CancelChat_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SpannerApp is not null && SpannerApp.activeAIChats is not null && !SpannerApp.activeAIChats.IsCancellationRequested)
                {
                    SpannerApp.activeAIChats.Cancel();
                    SpannerApp.activeAIChats.Dispose();
                    SpannerApp.activeAIChats = null;

                    // The messages are copied before filtering, so items can be removed without
                    // changing the sequence being enumerated.
                    SpannerApp.AIUIMessages.ToList()
                        .Where(msg => msg.Type == AIObjects.MessageData.MessageType.Status
                        || msg.Type == AIObjects.MessageData.MessageType.Error
                        || msg.Type == AIObjects.MessageData.MessageType.Waiting)
                        .ToList()
                        .ForEach(msg => SpannerApp.AIUIMessages.Remove(msg));

                    SpannerApp.AIUIMessages.Add(new AIObjects.MessageData()
                    {
                        Role = "update",
                        Content = $"{SpannerLanguage.Cancel} {SpannerLanguage.by} {SpannerLanguage.User}"
                    });
                }
            }
            catch (Exception ex)
            {
                SpannerApp?.ProcessError(ex);
            }
        }

        /// <summary>
        /// Closing discards the conversation: the handler is detached, attachments are cleared, and
        /// ClearChat releases the running request and any thread ID.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (SpannerApp.AIUIMessages is not null)
                    SpannerApp.AIUIMessages.CollectionChanged -= ChatMessages_CollectionChanged;

                SpannerApp.AttachedFilePaths.Clear();

                ClearChat();
            }
            catch
            {
            }
        }

        private async Task GetRemainingCredits()
        {
            try
            {
                SpannerApp.AICreditsRemaining = await AIObjects.GetRemainingCredits();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Syncs SpannerApp.AIModelOptions with the model's option settings rather than replacing
        /// the collection. Options that match on String1 and String3 keep their existing objects.
        /// An index of zero or below leaves everything untouched.
        /// </summary>
        private async Task UpdateModelDetails()
        {
            try
            {
                if (SpannerApp.AImodelIndex > 0)
                {
                    AiDataTransferModels.BasicModelConfig? details = await AIObjects.GetModelDetails(SpannerApp.AImodelIndex);
                    if (details is not null)
                    {
                        SpannerApp.AIModelName = details.Model;

                        if (details.OptionSettings is null)
                        {
                            SpannerApp.AIModelOptions.Clear();
                            return;
                        }

                        // Remove any options not in list
                        List<StringStringStringObj> toRemove = [];
                        // For example, with current options (a,x) and (b,y) and new settings (b,y)
                        // and (c,z), (a,x) is removed, (c,z) is added, and the existing (b,y)
                        // object stays. Both lists are built before any change so the collection
                        // is not altered while it is enumerated.
                        foreach (StringStringStringObj option in SpannerApp.AIModelOptions)
                            if (!details.OptionSettings.Any(os => os.String1 == option.String1
                            && os.String3 == option.String3))
                                toRemove.Add(option);

                        // Add any new options from list
                        List<StringStringStringObj> toAdd = [];
                        foreach (StringStringStringObj newOption in details.OptionSettings)
                            if (!SpannerApp.AIModelOptions.Any(mo => mo.String1 == newOption.String1
                            && mo.String3 == newOption.String3))
                                toAdd.Add(newOption);

                        toRemove.ForEach(tr => SpannerApp.AIModelOptions.Remove(tr));
                        toAdd.ForEach(ta => SpannerApp.AIModelOptions.Add(ta));
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Records each picked file with a type label. Image, Excel, PDF and CSV are the labels
        /// that AttachmentIconTemplate maps to icons.
        /// </summary>
        private void Button_AddFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Image extensions
                string imageExts = "*.jpg;*.jpeg;*.gif;*.bmp;*.tiff;*.png;*.webp;*.avif;*.jfif;*.tif";

                // Excel extensions
                string excelExts = "*.xlsx;*.xlsm";

                // PDF extensions
                string pdfExts = "*.pdf";

                // CSV extensions
                string csvExts = "*.csv";

                // Combined for "All Supported Files"
                string combinedExts = $"{imageExts};{excelExts};{pdfExts}";

                // The filter is made of label|pattern pairs joined by a bar. FilterIndex is
                // 1-based, so the first entry is preselected.
                Microsoft.Win32.OpenFileDialog dlg = new()
                {
                    Title = "Select Image, Excel, or PDF Files",
                    Filter = $"All Supported Files|{combinedExts}|" +
                             $"Image Files ({imageExts})|{imageExts}|" +
                             $"Excel Files ({excelExts})|{excelExts}|" +
                             $"PDF Files ({pdfExts})|{pdfExts}|" +
                             $"CSV Files ({csvExts})|{csvExts}",
                    FilterIndex = 1,
                    Multiselect = true
                };

                if (dlg.ShowDialog() == true)
                {
                    foreach (string? filePath in dlg.FileNames)
                    {
                        // Lower-casing lets upper-case extensions match the cases below.
                        string ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

                        // A path that is already attached (compared ignoring case) is skipped, and
                        // a file whose extension matches no case is dropped without notice.
                        if (!SpannerApp.AttachedFilePaths.Any(f => f.String1.Equals(filePath, StringComparison.OrdinalIgnoreCase)))
                            switch (ext)
                            {
                                case ".jpg":
                                case ".gif":
                                case ".bmp":
                                case ".png":
                                case ".tif":
                                case ".jpeg":
                                case ".tiff":
                                case ".webp":
                                case ".avif":
                                case ".jfif":
                                    SpannerApp.AttachedFilePaths.Add(new StringStringObj(filePath, "Image"));
                                    break;
                                case ".xlsx":
                                case ".xlsm":
                                    SpannerApp.AttachedFilePaths.Add(new StringStringObj(filePath, "Excel"));
                                    break;
                                case ".pdf":
                                    SpannerApp.AttachedFilePaths.Add(new StringStringObj(filePath, "PDF"));
                                    break;
                                case ".csv":
                                    SpannerApp.AttachedFilePaths.Add(new StringStringObj(filePath, "CSV"));
                                    break;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }

        private void Button_ClearAttachments_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SpannerApp.AttachedFilePaths.Clear();
            }
            catch (Exception ex)
            {
                MainWindow.SharedApp.ProcessError(ex);
            }
        }
    }
}
