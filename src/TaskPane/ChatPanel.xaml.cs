/*
 * Runs the chat side panel. It gathers the prompt text, image attachments and the chosen CLI and
 * model, passes them to CliOrchestrator, and shows everything that comes back in an embedded
 * WebView2 page by calling JavaScript functions in that page. Script calls are queued until the
 * page's first navigation completes, then replayed in order. Orchestrator callbacks arrive off the
 * UI thread and go through the Dispatcher. Permission and question prompts share one semaphore and
 * are answered by messages posted back from the page, or by Cancel. Prompt history, the model
 * chosen per CLI and undo snapshots persist across sends.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using System.Linq;

using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ExcelAiAddin.Config;
using ExcelAiAddin.Interop;
using ExcelAiAddin.Orchestrator;
using ExcelAiAddin.Utils;

namespace ExcelAiAddin.TaskPane
{
    public partial class ChatPanel : UserControl
    {
        /// <summary>
        /// One orchestrator lives for the whole panel, so CLI path, backend, model, working
        /// directory and selection context set here carry over from one send to the next.
        /// </summary>
        private readonly CliOrchestrator _orchestrator = new CliOrchestrator();
        /// <summary>
        /// Shared by JsStr, AddMessage, the question payload and the parsing of web messages and
        /// answers, so one serializer's escaping and JSON shape are used in both directions.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer _jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        /// <summary>
        /// Oldest prompt first, newest last; the Up/Down navigation indexes it from the end.
        /// </summary>
        private readonly List<string> _history = new List<string>();
        /// <summary>
        /// Steps back from the newest entry: -1 means not browsing, 0 is the newest prompt, Count-1
        /// the oldest.
        /// </summary>
        private int _historyIndex = -1;
        /// <summary>
        /// Set while the code itself changes ItemsSource, Text or SelectedItem of the model box, so
        /// that SelectionChanged, TextChanged and SyncModelFromSelector ignore those changes
        /// instead of treating them as user choices.
        /// </summary>
        private bool _modelUiBusy;
        /// <summary>
        /// Stays false until Loaded; until then a CLI switch does not load models, because the
        /// model box template and autocomplete hook are not ready yet.
        /// </summary>
        private bool _panelLoaded;
        /// <summary>
        /// Becomes true on the first NavigationCompleted and is never reset; before that every
        /// ExecuteJs call is queued.
        /// </summary>
        private bool _chatReady;
        /// <summary>
        /// Scripts sent before the page loaded, kept in call order so messages appear in the order
        /// they were raised.
        /// </summary>
        private readonly List<string> _pendingScripts = new List<string>();
        /// <summary>
        /// The full, unfiltered list for the current backend; autocomplete filters from it, so a
        /// filtered view never narrows later searches.
        /// </summary>
        private List<ModelInfo> _allModels;
        /// <summary>
        /// Session memory per backend, kept in "provider=modelId" form so SplitModelEntry can read
        /// it back; it takes priority over the saved setting when the list is reloaded.
        /// </summary>
        private readonly Dictionary<string, string> _lastModelByBackend = new Dictionary<string, string>();
        /// <summary>
        /// When a new prompt pushes the count past this, only the oldest entry is dropped.
        /// </summary>
        private const int MaxHistory = 50;
        /// <summary>
        /// One prompt per line under the user's local application data folder; it is read once at
        /// construction and rewritten in full on every send.
        /// </summary>
        private static readonly string _historyFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ExcelAiAddin", "prompt-history.txt");

        // Helpers to embed text as JS string literals in ExecuteScriptAsync
        private static string JsStr(string s) { return _jsSerializer.Serialize(s ?? ""); }
        /// <summary>
        /// Produces JavaScript's lowercase literals, since bool.ToString would give "True" or
        /// "False".
        /// </summary>
        private static string JsBool(bool b) { return b ? "true" : "false"; }

        // Permission / question prompts
        private readonly System.Threading.SemaphoreSlim _permissionGate = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only while a permission prompt is waiting; completed by a web message or by Cancel,
        /// and cleared in the handler's finally block.
        /// </summary>
        private TaskCompletionSource<string> _permissionTcs;
        /// <summary>
        /// Same pattern for question prompts; a null result means the questions were skipped or
        /// cancelled.
        /// </summary>
        private TaskCompletionSource<string> _questionTcs;
        /// <summary>
        /// Makes sure the expired-license dialog opens automatically at most once for this panel,
        /// even if Loaded fires again.
        /// </summary>
        private bool _licenseExpiredPrompted;

        // Image attachments
        private readonly ObservableCollection<ImageAttachmentInfo> _attachments = new ObservableCollection<ImageAttachmentInfo>();
        /// <summary>
        /// Pasted images are written here as PNG files so that every attachment, pasted or dropped,
        /// goes through the same file-based path.
        /// </summary>
        private static readonly string _attachmentDir = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(), "ExcelAiAddin", "Attachments");
        /// <summary>
        /// Filters dropped files by extension, ignoring case; it matches the extensions GetMimeType
        /// knows, so dropped files get a specific MIME type.
        /// </summary>
        private static readonly HashSet<string> _imageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"
        };

        /// <summary>
        /// Runs before the control is loaded, so anything that writes to the page here is queued in
        /// _pendingScripts until navigation completes.
        /// </summary>
        public ChatPanel()
        {
            // Must come first: it creates the named controls that every later line uses.
            InitializeComponent();

            // Wire up orchestrator callbacks
            _orchestrator.OnProgress = OnThinking;
            // Both prompt handlers return tasks the orchestrator awaits, so the CLI stays blocked
            // until the user answers in the page or presses Cancel.
            _orchestrator.OnPermissionPrompt = OnPermissionPromptHandler;
            _orchestrator.OnQuestionPrompt = OnQuestionPromptHandler;

            // Initialize
            _orchestrator.CliPath = CliConfig.Current.ExePath;
            // The orchestrator starts with the configured CLI path and the saved global model; the
            // CLI selection below may clear the model fields again.
            _orchestrator.SystemInstruction = CliOrchestrator.DefaultInstruction;
            _orchestrator.ModelProvider = CliConfig.ModelProvider;
            _orchestrator.ModelID = CliConfig.ModelID;

            // If setting SelectedItem changes the selection, CliSelector_SelectionChanged runs
            // now: it sets Backend and clears the model fields set above, but skips LoadModels
            // because _panelLoaded is still false. Any MCP warning it raises is queued for the
            // page.
            LoadCliList();
            // History must be loaded before the first Up key press; a missing file just leaves the
            // list empty.
            LoadHistory();
            // Sets the initial enabled state and opacity from any undo snapshot that already
            // exists.
            RefreshUndoButton();
            // Replaces the default text box menu so that Paste can also accept images.
            BuildInputContextMenu();
            // Binding to the observable collection makes additions and removals show as thumbnails
            // with no manual refresh.
            AttachmentsList.ItemsSource = _attachments;

            // Intercept Ctrl+V on input box
            CommandManager.AddPreviewExecutedHandler(InputBox, InputBox_PreviewExecuted);

            // Support drag and drop on input box
            InputBox.Drop += InputBox_Drop;
            // Without AllowDrop the Drop handler above would never be raised.
            InputBox.AllowDrop = true;

            // Receive messages from ChatHistory.html (permission choice etc.)
            ChatView.WebMessageReceived += ChatView_WebMessageReceived;

            // WebView2 setup, the model list and the license check all wait for Loaded, because
            // they need the template, the owner window and the Dispatcher.
            Loaded += ChatPanel_Loaded;
        }

        /// <summary>
        /// Order matters: autocomplete must be hooked before LoadModels sets the text, the WebView2
        /// start is not awaited, and license messages are queued until the page is ready.
        /// </summary>
        private void ChatPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // From now on a CLI switch reloads the model list immediately.
            _panelLoaded = true;
            // The editable text box is a template part, so it can only be found after the template
            // is applied at load time.
            HookModelAutocomplete();
            LoadModels();
            InitializeChatAsync();
            // Passing true lets an expired license open the dialog on its own; OpenLicenseDialog
            // re-checks the status itself afterwards.
            ApplyLicenseState(showExpiredDialog: true);
        }

        /// <summary>
        /// Maps the current license status to the Send button state and one colored chat message;
        /// an unknown status leaves sending enabled and shows nothing.
        /// </summary>
        private void ApplyLicenseState(bool showExpiredDialog)
        {
            var status = LicenseManager.CheckStatus();
            switch (status)
            {
                case LicenseStatus.Valid:
                    // A valid or trial license allows sending, and the message tells the user the
                    // expiry date or the days left.
                    SendButton.IsEnabled = true;
                    AddMessage(string.Format("Registered: {0} (valid until {1:yyyy-MM-dd})",
                        LicenseManager.RegisteredEmail,
                        LicenseManager.ExpireDate), "success");
                    break;
                case LicenseStatus.Trial:
                    SendButton.IsEnabled = true;
                    AddMessage(string.Format(
                        "Trial mode: {0} day(s) remaining. Click 'License' or visit {1} to activate.",
                        LicenseManager.TrialDaysLeft, LicensePurchaseUrl), "warning");
                    break;
                case LicenseStatus.Expired:
                    // An expired license blocks sending until the dialog turns it back into Valid
                    // or Trial.
                    SendButton.IsEnabled = false;
                    AddMessage("Trial expired. Click 'License' to activate, or visit " +
                        "https://www.license-shop.example to purchase.", "error");
                    if (showExpiredDialog && !_licenseExpiredPrompted)
                    {
                        // The flag is set before the dialog is queued, so a second call while it
                        // is pending does not queue another.
                        _licenseExpiredPrompted = true;
                        // BeginInvoke lets Loaded finish before the modal dialog opens.
                        Dispatcher.BeginInvoke(new Action(OpenLicenseDialog));
                    }
                    break;
                default:
                    SendButton.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// Manual open path, available whatever the license state.
        /// </summary>
        private void LicenseBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenLicenseDialog();
        }

        /// <summary>
        /// Shows the modal license dialog, then reads the status again so the Send button reflects
        /// any activation. Statuses other than Valid, Trial and Expired leave the button as it was.
        /// </summary>
        private void OpenLicenseDialog()
        {
            try
            {
                // Owner ties the modal dialog to the window hosting the panel.
                var dlg = new LicenseDialog { Owner = Window.GetWindow(this) };
                dlg.ShowDialog();

                // ShowDialog returns only after the dialog closes, so this read sees any change
                // made in it.
                var status = LicenseManager.CheckStatus();
                if (status == LicenseStatus.Valid || status == LicenseStatus.Trial)
                {
                    SendButton.IsEnabled = true;
                }
                else if (status == LicenseStatus.Expired)
                {
                    SendButton.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the Send button keeps its previous state.
                LogManager.Error("[ChatPanel] OpenLicenseDialog failed", ex);
            }
        }

        /// <summary>
        /// Creates the WebView2 environment and loads the embedded chat page. The runtime is tried
        /// from a local fixed-version folder first, then the add-in's own folder, then the
        /// installed runtime. A failing profile folder gets one retry with a fresh temporary one.
        /// If everything fails, the error dialog is shown once.
        /// </summary>
        private async Task InitializeChatAsync()
        {
            try
            {
                // Skipped when a core already exists, so the environment, the handlers and the
                // page are set up only once and a re-shown pane keeps its chat.
                if (ChatView.CoreWebView2 == null)
                {
                    string userDataFolder = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ExcelAiAddin", "WebView2");
                    // The profile folder has to exist before the environment can use it.
                    System.IO.Directory.CreateDirectory(userDataFolder);

                    // FixedVersion runtime: try the local WebView2Runtime folder, then the add-in folder
                    string fixedVersionPath = null;
                    // Candidates are checked in order and the first folder holding
                    // msedgewebview2.exe wins; with none, fixedVersionPath stays null and the
                    // installed runtime is used.
                    string[] fixedCandidates = new string[] {
                        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "ExcelAiAddin", "WebView2Runtime"),
                        System.IO.Path.GetDirectoryName(
                            System.Reflection.Assembly.GetExecutingAssembly().Location)
                    };
                    foreach (string candidate in fixedCandidates)
                    {
                        try
                        {
                            if (System.IO.Directory.Exists(candidate) &&
                                System.IO.File.Exists(
                                    System.IO.Path.Combine(candidate, "msedgewebview2.exe")))
                            {
                                fixedVersionPath = candidate;
                                break;
                            }
                        }
                        catch { }
                    }

                    // Records a failure of the first attempt; the retry runs outside the catch
                    // block that caught it.
                    bool primaryFailed = false;
                    try
                    {
                        Microsoft.Web.WebView2.Core.CoreWebView2Environment env;
                        if (fixedVersionPath != null)
                        {
                            LogManager.Info("[ChatPanel] Using Fixed Version WebView2 runtime: " + fixedVersionPath);
                            env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                                fixedVersionPath, userDataFolder, null);
                        }
                        else
                        {
                            // No browser folder is given here, so the installed runtime is used
                            // with the same local profile folder.
                            env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                                null, userDataFolder, null);
                        }
                        // The control is bound only to the environment created above; if this
                        // throws, the fallback below runs.
                        await ChatView.EnsureCoreWebView2Async(env);
                    }
                    catch
                    {
                        primaryFailed = true; // trigger fallback
                    }

                    if (primaryFailed)
                    {
                        LogManager.Warn("[ChatPanel] WebView2 primary user data folder failed, using fallback");
                        // A new GUID per attempt gives a folder no other process can be holding.
                        // If this attempt also fails, the outer catch shows the error dialog.
                        string fallbackFolder = System.IO.Path.Combine(
                            System.IO.Path.GetTempPath(),
                            "ExcelAiAddin", "WebView2-" + Guid.NewGuid().ToString("N"));
                        var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                            null, fallbackFolder, null);
                        await ChatView.EnsureCoreWebView2Async(env);
                    }

                    // These handlers are attached only once a core exists, since CoreWebView2 is
                    // null before that.
                    ChatView.CoreWebView2.ContextMenuRequested += ChatView_ContextMenuRequested;
                    ChatView.NavigationCompleted += ChatView_NavigationCompleted;
                    // The page is loaded from an embedded resource; its NavigationCompleted turns
                    // on _chatReady and flushes the queued scripts.
                    ChatView.NavigateToString(LoadChatHtml());
                    LogManager.Info("[ChatPanel] WebView2 chat initialized");
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("[ChatPanel] WebView2 init failed", ex);
                // After an init failure the page never navigates, so queued scripts stay queued
                // and sending is disabled.
                ShowWebViewInitError(ex);
            }
        }

        /// <summary>
        /// Keeps the error dialog to one showing per panel, however many init attempts fail.
        /// </summary>
        private bool _webViewInitFailed;
        private const string LicensePurchaseUrl = "https://www.license-shop.example";

        /// <summary>
        /// Disables Send and explains the missing runtime. Each UI call has its own guard, so a
        /// failure in one still lets the other run.
        /// </summary>
        private void ShowWebViewInitError(Exception ex)
        {
            if (_webViewInitFailed)
                return;
            _webViewInitFailed = true;
            try { SendButton.IsEnabled = false; } catch { }
            try
            {
                MessageBox.Show(
                    "Microsoft Edge WebView2 failed to initialize.\n\n" +
                    "The Excel AI Addin chat panel needs the WebView2 Runtime (Evergreen).\n" +
                    "Please install it from https://developer.microsoft.com/microsoft-edge/webview2/\n" +
                    "and restart Excel.\n\n" +
                    "Details: " + ex.Message,
                    "Excel AI Addin - WebView2 Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch { }
        }

        /// <summary>
        /// Adds a "Clear Chat" item to WebView2's own right-click menu each time it opens; choosing
        /// it calls the page's clearChat function.
        /// </summary>
        private void ChatView_ContextMenuRequested(object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2ContextMenuRequestedEventArgs e)
        {
            try
            {
                // The item is created fresh for every menu request, so each handler belongs to one
                // menu showing.
                var item = ChatView.CoreWebView2.Environment.CreateContextMenuItem(
                    "Clear Chat", null, Microsoft.Web.WebView2.Core.CoreWebView2ContextMenuItemKind.Command);
                item.CustomItemSelected += (s, args) =>
                {
                    ExecuteJs("clearChat();");
                    LogManager.Info("[ChatPanel] Chat history cleared via context menu");
                };
                e.MenuItems.Add(item);
            }
            catch (Exception ex)
            {
                LogManager.Error("[ChatPanel] Context menu setup failed", ex);
            }
        }

        /// <summary>
        /// Reads the embedded page as UTF-8; if the resource is missing, a one-line placeholder
        /// page is returned, which still completes navigation and releases queued scripts.
        /// </summary>
        private static string LoadChatHtml()
        {
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ExcelAiAddin.TaskPane.ChatHistory.html"))
            {
                if (stream == null)
                    return "<html><body style='font-family:sans-serif'>chat resource missing</body></html>";
                using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Takes a copy of the queue and empties it before replaying, so scripts run once each in
        /// their original order; from here on ExecuteJs runs scripts directly.
        /// </summary>
        private void ChatView_NavigationCompleted(object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            _chatReady = true;
            var pending = _pendingScripts.ToArray();
            _pendingScripts.Clear();
            foreach (var script in pending)
                ExecuteJs(script);
        }

        /// <summary>
        /// The one gateway to the page: scripts are queued until it is ready, then run without
        /// waiting for the result.
        /// </summary>
        private void ExecuteJs(string script)
        {
            if (!_chatReady)
            {
                _pendingScripts.Add(script);
                return;
            }
            try
            {
                // The returned task is not awaited, so the catch below only sees errors thrown
                // synchronously; errors inside the script are not reported here.
                ChatView.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                LogManager.Error("[ChatPanel] ExecuteScriptAsync failed", ex);
            }
        }

        /// <summary>
        /// Renders one chat bubble. Known roles pass through as CSS-like roles, unknown roles
        /// become "system", and every role except "assistant" also calls resetThinking. For example
        /// role "info" is shown as a system message. imageUris become a JSON array of data URIs, or
        /// "[]" when null or empty.
        /// </summary>
        public void AddMessage(string text, string role = "system", bool isDelta = false, List<string> imageUris = null)
        {
            string imgs = imageUris != null && imageUris.Count > 0 ? _jsSerializer.Serialize(imageUris.ToArray()) : "[]";
            switch (role)
            {
                case "user":
                case "system":
                case "success":
                case "warning":
                case "error":
                case "permission":
                    // JsStr makes the role and text into quoted JavaScript strings, so quotes and
                    // line breaks in user text stay inside the literal.
                    ExecuteJs("addMessage(" + JsStr(role) + ", " + JsStr(text) + ", false, " + imgs + "); resetThinking();");
                    break;
                case "assistant":
                    // Only assistant messages honor isDelta, letting the page append to the
                    // current bubble instead of starting a new one.
                    ExecuteJs("addMessage('assistant', " + JsStr(text) + ", " + JsBool(isDelta) + ", " + imgs + ");");
                    break;
                default:
                    ExecuteJs("addMessage('system', " + JsStr(text) + ", false, " + imgs + "); resetThinking();");
                    break;
            }
        }

        // Streaming assistant delta (op-code driven, token-by-token, no "..." line)
        private void AddMessageStreaming(string text)
        {
            // Always sent as a delta with no images, so each text op adds to the current assistant
            // bubble.
            ExecuteJs("addMessage('assistant', " + JsStr(text) + ", true, []);");
        }

        private void AppendThinking(string text, bool isDelta, string rid)
        {
            // A null rid is sent as an empty string, so the page always gets three arguments.
            ExecuteJs("appendThinking(" + JsStr(text) + ", " + JsBool(isDelta) + ", " + JsStr(rid ?? "") + ");");
        }

        private void AddProgressBlock(string type, string text, string details)
        {
            // Null details become an empty string for the page.
            ExecuteJs("addProgress(" + JsStr(type) + ", " + JsStr(text) + ", " + JsStr(details ?? "") + ");");
        }

        private void SetChatStatus(string text, string cls)
        {
            // cls sets the status style; an empty string means the plain "Ready" look.
            ExecuteJs("setStatusFull(" + JsStr(text) + ", " + JsStr(cls ?? "") + ");");
        }

        /// <summary>
        /// Watches Ctrl+V and other paste commands on the input box. Text on the clipboard always
        /// wins and pastes normally; only when there is no text but an image is the image attached
        /// and the default paste stopped.
        /// </summary>
        private void InputBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Paste)
            {
                // If pasting text, let the normal paste happen
                if (Clipboard.ContainsText(TextDataFormat.UnicodeText) ||
                    Clipboard.ContainsText(TextDataFormat.Text))
                    return;

                // If pasting an image, intercept it
                if (ExcelAiAddin.Utils.ClipboardHelper.ClipboardHasImage())
                {
                    // Setting Handled stops the text box from trying its own paste, which would do
                    // nothing with an image.
                    AddImageAttachmentFromClipboard();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Builds the input box's context menu. Paste uses PasteFromClipboard so it covers images
        /// too, while the other items bind to the built-in commands aimed at the input box.
        /// </summary>
        private void BuildInputContextMenu()
        {
            var menu = new ContextMenu();

            var pasteItem = new MenuItem { Header = "粘贴" };
            pasteItem.Click += (s, e) => PasteFromClipboard();
            menu.Items.Add(pasteItem);
            menu.Items.Add(new MenuItem { Header = "剪切", Command = ApplicationCommands.Cut, CommandTarget = InputBox });
            menu.Items.Add(new MenuItem { Header = "复制", Command = ApplicationCommands.Copy, CommandTarget = InputBox });
            menu.Items.Add(new MenuItem { Header = "全选", Command = ApplicationCommands.SelectAll, CommandTarget = InputBox });

            // The Paste item's enabled state is checked each time the menu opens, so it follows
            // the current clipboard.
            menu.Opened += (s, e) =>
            {
                pasteItem.IsEnabled = Clipboard.ContainsText() ||
                    ExcelAiAddin.Utils.ClipboardHelper.ClipboardHasImage();
            };

            InputBox.ContextMenu = menu;
        }

        /// <summary>
        /// Mirrors the Ctrl+V rule: text first, an image only when there is no text.
        /// </summary>
        private void PasteFromClipboard()
        {
            if (Clipboard.ContainsText(TextDataFormat.UnicodeText) ||
                Clipboard.ContainsText(TextDataFormat.Text))
            {
                InputBox.Paste();
            }
            else if (ExcelAiAddin.Utils.ClipboardHelper.ClipboardHasImage())
            {
                AddImageAttachmentFromClipboard();
            }
        }

        /// <summary>
        /// Tries the raw PNG bytes first and writes them unchanged; only when those are missing
        /// does it fall back to WPF's clipboard bitmap, which AddImageAttachment re-encodes to PNG.
        /// </summary>
        private void AddImageAttachmentFromClipboard()
        {
            try
            {
                // Read raw PNG bytes (includes real alpha channel for screenshots)
                byte[] pngBytes = ExcelAiAddin.Utils.ClipboardHelper.ReadClipboardPngBytes();
                if (pngBytes != null && pngBytes.Length > 0)
                {
                    // Save PNG bytes directly (no WPF re-encoding, no premultiply)
                    System.IO.Directory.CreateDirectory(_attachmentDir);
                    // Names are based on the time to the millisecond, so two pastes in the same
                    // millisecond would share one path, and the second would then be skipped as a
                    // duplicate.
                    string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                    string filePath = System.IO.Path.Combine(_attachmentDir, $"paste_{timestamp}.png");
                    System.IO.File.WriteAllBytes(filePath, pngBytes);
                    AddImageAttachmentFromFile(filePath, "Pasted Image");
                    return;
                }

                // Fallback: WPF clipboard image (screenshots, or other formats)
                var bitmap = System.Windows.Clipboard.GetImage();
                if (bitmap != null)
                    AddImageAttachment(bitmap);
            }
            catch (Exception ex)
            {
                // Any failure is logged only; the input box and the attachment list are left
                // unchanged.
                LogManager.Error("Failed to paste image from clipboard", ex);
            }
        }

        /// <summary>
        /// Attaches every dropped file whose extension is in _imageExtensions and skips the rest.
        /// The drop is marked handled whenever files are present, so the file paths are never
        /// inserted into the text.
        /// </summary>
        private void InputBox_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (var file in files)
                {
                    // For example "a.PNG" passes, because the set ignores case; "notes.txt" is
                    // skipped.
                    if (_imageExtensions.Contains(System.IO.Path.GetExtension(file)))
                        AddImageAttachment(file);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Encodes a WPF bitmap into a new PNG file in the attachment folder and attaches it under
        /// the label "Pasted Image".
        /// </summary>
        private void AddImageAttachment(BitmapSource bitmap)
        {
            try
            {
                System.IO.Directory.CreateDirectory(_attachmentDir);
                string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
                string filePath = System.IO.Path.Combine(_attachmentDir, $"paste_{timestamp}.png");
                // The stream is disposed before attaching, so the file is complete and closed when
                // it is read back.
                using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
                {
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    encoder.Save(stream);
                }

                AddImageAttachmentFromFile(filePath, "Pasted Image");
            }
            catch (Exception ex)
            {
                LogManager.Error("Failed to save pasted image", ex);
            }
        }

        /// <summary>
        /// Dropped files keep their own name as the label and are read in place.
        /// </summary>
        private void AddImageAttachment(string filePath)
        {
            AddImageAttachmentFromFile(filePath, System.IO.Path.GetFileName(filePath));
        }

        /// <summary>
        /// Skips a path that is already attached. Otherwise it reads the whole file into Base64 for
        /// sending, decodes a small thumbnail for the strip and a full image, and shows the strip.
        /// If any step throws, nothing is added.
        /// </summary>
        private void AddImageAttachmentFromFile(string filePath, string displayName)
        {
            try
            {
                if (_attachments.Any(a => a.FilePath == filePath))
                    return; // already attached

                string mime = GetMimeType(filePath);
                // The Base64 text is built once here and reused for the user bubble, the preview
                // and the orchestrator.
                string base64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(filePath));
                var thumbnail = CreateThumbnail(filePath);
                // OnLoad reads the file at once and closes it, so the user's file is not kept locked.
                var fullImage = new System.Windows.Media.Imaging.BitmapImage();
                fullImage.BeginInit();
                fullImage.UriSource = new Uri(filePath);
                fullImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                fullImage.EndInit();

                _attachments.Add(new ImageAttachmentInfo
                {
                    FilePath = filePath,
                    FileName = displayName,
                    MimeType = mime,
                    Base64 = base64,
                    Thumbnail = thumbnail,
                    FullImage = fullImage
                });

                // The strip is shown on the first addition and hidden again when the last one is
                // removed.
                AttachmentsBorder.Visibility = Visibility.Visible;
                LogManager.Info($"[Attachments] Added: {displayName} ({filePath})");
            }
            catch (Exception ex)
            {
                LogManager.Error($"Failed to add attachment: {filePath}", ex);
            }
        }

        /// <summary>
        /// The remove badge carries its attachment in Tag through the binding; removing the last
        /// one collapses the strip. The file on disk is left as it is.
        /// </summary>
        private void RemoveAttachment_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border != null)
            {
                var attachment = border.Tag as ImageAttachmentInfo;
                if (attachment != null)
                {
                    _attachments.Remove(attachment);
                    if (_attachments.Count == 0)
                        AttachmentsBorder.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Opens the full image in the page as a data URI built from the stored MIME type and
        /// Base64, so the file is not read again.
        /// </summary>
        private void AttachmentImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var image = sender as Image;
            if (image != null)
            {
                var attachment = image.Tag as ImageAttachmentInfo;
                if (attachment != null)
                {
                    string dataUri = "data:" + attachment.MimeType + ";base64," + attachment.Base64;
                    ExecuteJs("showImage(" + JsStr(dataUri) + ");");
                }
            }
        }

        /// <summary>
        /// Decodes at a width of 120 pixels, twice the 60-pixel display size. OnLoad reads the file
        /// right away and Freeze makes the image read-only, so it can be shared.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource CreateThumbnail(string filePath)
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(filePath);
            bitmap.DecodePixelWidth = 120;
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Maps the extension to a MIME type; anything unknown or missing falls back to image/png.
        /// </summary>
        private static string GetMimeType(string filePath)
        {
            string ext = System.IO.Path.GetExtension(filePath)?.ToLowerInvariant();
            switch (ext)
            {
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".webp": return "image/webp";
                default: return "image/png";
            }
        }

        /// <summary>
        /// Loads trimmed, non-blank lines in file order, so the newest prompt ends up last; errors
        /// are logged and leave whatever was read.
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                if (System.IO.File.Exists(_historyFile))
                {
                    foreach (var line in System.IO.File.ReadAllLines(_historyFile))
                        if (!string.IsNullOrWhiteSpace(line)) _history.Add(line.Trim());
                }
                LogManager.Info($"[History] Loaded {_history.Count} items from {_historyFile}");
            }
            catch (Exception ex)
            {
                LogManager.Error("[History] Load failed", ex);
            }
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory list, creating the folder first; failures are
        /// only logged, so the send still goes ahead.
        /// </summary>
        private void SaveHistory()
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_historyFile));
                System.IO.File.WriteAllLines(_historyFile, _history.ToArray());
                LogManager.Info($"[History] Saved {_history.Count} items to {_historyFile}");
            }
            catch (Exception ex)
            {
                LogManager.Error("[History] Save failed", ex);
            }
        }

        // --- CLI Selector ---

        private void LoadCliList()
        {
            // Fills the selector once; DisplayMemberPath in the markup shows each item's
            // DisplayName.
            foreach (var cli in CliConfig.AvailableClis)
                CliSelector.Items.Add(cli);

            CliSelector.SelectedItem = CliConfig.Current;
            var cur = CliConfig.Current;
            // Register MCP is enabled only for a CLI that reports itself available.
            if (cur != null) UpdateRegisterButton(cur);
        }

        /// <summary>
        /// Switching CLI points the orchestrator at the new executable and backend and clears the
        /// model, then reloads that backend's models when loaded. It warns when MCP is not
        /// registered for it.
        /// </summary>
        private void CliSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CliSelector.SelectedItem is CliInfo cli)
            {
                CliConfig.Current = cli;
                _orchestrator.CliPath = cli.ExePath;
                // backend identifies the CLI; clear the runtime model override so the
                // model list for this CLI decides which model is used.
                _orchestrator.Backend = cli.Name == "codex" ? "codex" : (cli.Name == "claude" ? "claude" : "opencode");
                _orchestrator.ModelProvider = null;
                _orchestrator.ModelID = null;
                UpdateRegisterButton(cli);

                // Before Loaded the model list is loaded once, by ChatPanel_Loaded.
                if (_panelLoaded)
                    LoadModels();

                if (!CliConfig.IsMcpRegistered(cli))
                {
                    AddMessage(cli.DisplayName + " MCP server not registered. " +
                        "Click 'Register MCP' to enable the excel-ai tools.", "warning");
                }

                LogManager.Info($"Switched to CLI: {cli.DisplayName} (backend={_orchestrator.Backend})");
            }
        }

        private void UpdateRegisterButton(CliInfo cli)
        {
            RegisterBtn.IsEnabled = cli != null && cli.Available;
        }

        /// <summary>
        /// Typed text in the editable box narrows the model list through ModelBox_TextChanged.
        /// </summary>
        private void HookModelAutocomplete()
        {
            // The editable ComboBox's inner TextBox drives autocomplete filtering.
            var tb = ModelSelector.Template?.FindName("PART_EditableTextBox", ModelSelector) as TextBox;
            if (tb != null)
            {
                // Loaded fires again when the pane is shown again; the handler is attached once.
                tb.TextChanged -= ModelBox_TextChanged;
                tb.TextChanged += ModelBox_TextChanged;
            }
        }

        /// <summary>
        /// Loads the current backend's model list and picks a model: the one remembered this
        /// session, else the saved one, else the first in the list. The choice is then applied to
        /// the orchestrator. An empty list disables the box and leaves the orchestrator's model
        /// unchanged.
        /// </summary>
        private void LoadModels()
        {
            List<ModelInfo> models;
            switch (_orchestrator.Backend)
            {
                case "claude": models = _orchestrator.LoadClaudeModels(); break;
                case "codex": models = _orchestrator.LoadCodexModels(); break;
                default: models = _orchestrator.LoadOpenCodeModels(); break;
            }

            _allModels = models;
            // Keeps the change handlers from reacting while items, text and selection are set
            // here.
            _modelUiBusy = true;
            try
            {
                ModelSelector.ItemsSource = models;
                // Clearing the text first stops leftover text from the previous CLI from acting as
                // a filter or a custom id.
                ModelSelector.Text = "";

                ModelInfo selected = RestoreSelectedModel(models);
                // Fall back to the first discovered model when nothing was restored
                if (selected == null && models.Count > 0)
                    selected = models[0];

                if (selected != null)
                {
                    ModelSelector.SelectedItem = selected;
                    ModelSelector.Text = selected.ToString();
                }
                // With no models the box is disabled, so no custom id can be typed either.
                ModelSelector.IsEnabled = models.Count > 0;
            }
            finally
            {
                _modelUiBusy = false;
            }

            // Push the selected model to the orchestrator so a discovered model
            // (e.g. free model shown in the list) becomes effective even without
            // manually triggering SelectionChanged afterwards.
            if (ModelSelector.SelectedItem is ModelInfo selectedModel)
                ApplyModelSelection(selectedModel);
        }

        // Pick the model to show after listing: the last model chosen in this
        // session for the current CLI, else the model saved in settings for this
        // CLI. Returns null if none of those applies.
        private ModelInfo RestoreSelectedModel(List<ModelInfo> models)
        {
            // An empty list can't match anything, so stored entries are not examined.
            if (models == null || models.Count == 0)
                return null;

            string backend = _orchestrator.Backend;

            string lastEntry;
            // For example, after choosing provider "p" and model "m1", "p=m1" is stored for this
            // backend and found again when the user switches back.
            if (_lastModelByBackend.TryGetValue(backend, out lastEntry) && !string.IsNullOrEmpty(lastEntry))
            {
                string lp, lm;
                SplitModelEntry(lastEntry, out lp, out lm);
                ModelInfo found = FindModel(models, lp, lm);
                if (found != null)
                    return found;
            }

            string prov, mid;
            // A missing or malformed saved entry gives a null model id and skips this lookup.
            SplitModelEntry(CliConfig.GetSavedModelEntry(backend), out prov, out mid);
            if (!string.IsNullOrEmpty(mid))
            {
                ModelInfo found = FindModel(models, prov, mid);
                if (found != null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// Matches on model id; an empty provider matches any provider, so the first model with
        /// that id wins.
        /// </summary>
        private static ModelInfo FindModel(List<ModelInfo> models, string provider, string modelId)
        {
            if (string.IsNullOrEmpty(modelId))
                return null;
            return models.FirstOrDefault(m => m.ModelId == modelId &&
                (string.IsNullOrEmpty(provider) || m.Provider == provider));
        }

        /// <summary>
        /// Splits at the first '='. For example "p=a=b" gives provider "p" and model "a=b". An
        /// entry with no '=' or starting with '=' gives two nulls.
        /// </summary>
        private static void SplitModelEntry(string entry, out string provider, out string modelId)
        {
            provider = null;
            modelId = null;
            if (string.IsNullOrEmpty(entry))
                return;
            int idx = entry.IndexOf('=');
            if (idx <= 0)
                return;
            provider = entry.Substring(0, idx);
            modelId = entry.Substring(idx + 1);
        }

        /// <summary>
        /// Makes one model current everywhere: in the orchestrator, in the global CliConfig fields,
        /// in the saved per-backend setting and in the session dictionary.
        /// </summary>
        private void ApplyModelSelection(ModelInfo mi)
        {
            if (mi == null) return;

            _orchestrator.ModelProvider = mi.Provider;
            _orchestrator.ModelID = mi.ModelId;
            CliConfig.ModelProvider = mi.Provider;
            CliConfig.ModelID = mi.ModelId;

            // Remember this CLI's chosen model for next time (saved in settings)
            CliConfig.SetModel(_orchestrator.Backend, mi.Provider, mi.ModelId);
            // Written in the same "provider=modelId" form that SplitModelEntry reads back.
            _lastModelByBackend[_orchestrator.Backend] = mi.Provider + "=" + mi.ModelId;

            LogManager.Info($"Model selected: {mi.Provider}/{mi.ModelId}");
        }

        private void ModelSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections made by the code itself are already applied by LoadModels.
            if (_modelUiBusy) return;
            if (ModelSelector.SelectedItem is ModelInfo mi)
                ApplyModelSelection(mi);
        }

        /// <summary>
        /// Narrows the drop-down to models whose display text or id contains the typed text,
        /// ignoring case. Id prefix matches come first, then alphabetical by display text. For
        /// example "mi" puts "mini-x" before "a-mini". Empty text restores the full list.
        /// </summary>
        private void ModelBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_modelUiBusy || _allModels == null) return;

            string filter = ModelSelector.Text?.Trim();

            // Do not re-filter while the current text matches the selected item
            if (ModelSelector.SelectedItem is ModelInfo sel && sel.ToString() == filter)
                return;

            var filtered = string.IsNullOrEmpty(filter)
                ? _allModels
                : _allModels.Where(m =>
                    m.ToString().IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    m.ModelId.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(m => m.ModelId.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
                .ThenBy(m => m.ToString())
                .ToList();

            _modelUiBusy = true;
            try
            {
                // Replacing ItemsSource can change the selection and the text; the busy flag keeps
                // those echoes from coming back in here.
                ModelSelector.ItemsSource = filtered;
                // The drop-down opens only when something matches.
                ModelSelector.IsDropDownOpen = filtered.Count > 0;
            }
            finally
            {
                _modelUiBusy = false;
            }
        }

        // Pick up whatever model the user has chosen/typed in the selector, so
        // custom model ids entered directly are actually sent to the AI CLI.
        private void SyncModelFromSelector()
        {
            // Runs before every send so the model actually used matches what the box shows: a
            // selected item first, then a typed id or display text that matches a known model,
            // else the text taken as a custom id.
            if (_modelUiBusy) return;

            if (ModelSelector.SelectedItem is ModelInfo mi)
            {
                ApplyModelSelection(mi);
                return;
            }

            string text = ModelSelector.Text?.Trim();
            if (string.IsNullOrEmpty(text))
                return;

            ModelInfo matched = _allModels?.FirstOrDefault(m => m.ModelId == text || m.ToString() == text);
            if (matched != null)
            {
                ApplyModelSelection(matched);
                return;
            }

            // Custom model id: keep the current provider, override the model id
            string provider = string.IsNullOrEmpty(_orchestrator.ModelProvider)
                ? _orchestrator.Backend : _orchestrator.ModelProvider;
            _orchestrator.ModelProvider = provider;
            _orchestrator.ModelID = text;
            _lastModelByBackend[_orchestrator.Backend] = provider + "=" + text;
            // The custom id is also saved per backend, so it is tried again the next time the list
            // is loaded.
            CliConfig.SetModel(_orchestrator.Backend, provider, text);
            LogManager.Info($"Custom model selected: {provider}/{text}");
        }

        // --- Register MCP ---

        private async void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while registering so a second click can't run a second registration at the
            // same time.
            RegisterBtn.IsEnabled = false;
            try
            {
                int port = SettingsManager.LoadPort();
                string proxyPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ExcelAiAddin", "mcp-proxy.exe");

                // Runs the registration on a worker thread so the panel stays responsive; the
                // result text is shown in the dialog.
                var result = await Task.Run(() => CliConfig.RegisterMcpWithCurrentCli(port, proxyPath));

                if (CliConfig.IsMcpRegistered())
                {
                    MessageBox.Show("MCP server registered successfully.\n\n" + result,
                        "Register MCP", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("MCP registration completed but could not be verified.\n\n" + result +
                        "\n\nPlease check the CLI configuration.",
                        "Register MCP", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("MCP registration failed", ex);
                MessageBox.Show("MCP registration failed.\n\n" + ex.Message,
                    "Register MCP", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enabled only when the current CLI is still available.
                UpdateRegisterButton(CliConfig.Current);
            }
        }

        // --- Path ---
        public void SetWorkingDirectory(string path)
        {
            // Stored on the orchestrator and used by later sends.
            _orchestrator.WorkingDirectory = path;
        }

        // --- Selection ---
        public void UpdateSelection(string address, int rows, int cols, string sheet)
        {
            // An empty address clears the labels and the orchestrator's context, so no undo
            // snapshot is taken on the next send.
            if (string.IsNullOrEmpty(address))
            {
                RangeText.Text = "No selection";
                SizeText.Text = "";
                _orchestrator.SelectionContext = null;
                return;
            }

            string sheetInfo = string.IsNullOrEmpty(sheet) ? "" : $" [{sheet}]";
            RangeText.Text = $"Range: {address}{sheetInfo}";
            SizeText.Text = $"{rows} rows x {cols} columns";
            // For example sheet "S", address "A1:B2", 2 rows and 2 columns gives "S!A1:B2, 2 rows
            // x 2 columns"; the send path takes the text before the first comma as the undo
            // anchor.
            _orchestrator.SelectionContext =
                $"{sheet}!{address}, {rows} rows x {cols} columns";
        }

        // --- Cancel ---
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Answers any open prompt first, permission with "n" and questions with null, so the
            // CLI is not left waiting when cancellation is requested; Cancellation is null when no
            // send is running.
            _permissionTcs?.TrySetResult("n"); // unblock any pending prompt immediately
            _questionTcs?.TrySetResult(null);
            _orchestrator.Cancellation?.Cancel();
            AddMessage("Cancelling...", "warning");
        }

        // --- History ---
        private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up steps to older prompts and Down to newer ones. For example with [a, b, c]: Up
            // shows c, Up shows b, Down shows c, Down clears the box. Keys are left alone when
            // history is empty.
            if (_history.Count == 0) return;
            if (e.Key == Key.Up)
            {
                // At the oldest entry, Up does nothing more but is still marked handled, so the
                // caret does not move.
                if (_historyIndex < _history.Count - 1)
                {
                    _historyIndex++;
                    InputBox.Text = _history[_history.Count - 1 - _historyIndex];
                    InputBox.CaretIndex = InputBox.Text.Length;
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // Stepping below the newest entry leaves browsing and empties the box.
                if (_historyIndex > 0)
                {
                    _historyIndex--;
                    InputBox.Text = _history[_history.Count - 1 - _historyIndex];
                }
                else
                {
                    _historyIndex = -1;
                    InputBox.Text = "";
                }
                InputBox.CaretIndex = InputBox.Text.Length;
                e.Handled = true;
            }
        }

        // --- Send ---
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Must come first so a model id typed but not picked from the list is used for this
            // send.
            SyncModelFromSelector();

            string input = InputBox.Text.Trim();
            // A send needs text or at least one attachment; with neither, nothing at all changes.
            if (string.IsNullOrEmpty(input) && _attachments.Count == 0) return;

            if (!string.IsNullOrEmpty(input))
            {
                // Only non-empty text is stored; once over 50 entries the oldest is dropped, and
                // the file is rewritten at once.
                _history.Add(input);
                if (_history.Count > MaxHistory)
                    _history.RemoveAt(0);
                _historyIndex = -1;
                SaveHistory();
            }

            // An attachment-only send shows a placeholder in the chat, while an empty string is
            // passed to the orchestrator.
            string displayText = string.IsNullOrEmpty(input) ? "(attachments only)" : input;
            // A copy is taken because the bound collection is cleared below, before the
            // orchestrator reads the attachments.
            var attachments = _attachments.ToList();

            // Show user message with image thumbnails
            var imageUris = attachments
                .Where(a => !string.IsNullOrEmpty(a.Base64) && !string.IsNullOrEmpty(a.MimeType))
                .Select(a => "data:" + a.MimeType + ";base64," + a.Base64)
                .ToList();
            AddMessage(displayText, "user", false, imageUris);
            InputBox.Clear();
            _attachments.Clear();
            AttachmentsBorder.Visibility = Visibility.Collapsed;
            // Send is swapped for Cancel until the finally block, so a new send can't start while
            // one is running.
            SendButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Visible;

            // Take a pre-prompt Excel workbook snapshot for Undo
            string sel = _orchestrator.SelectionContext;
            // The tracker is paused while the snapshot is taken and resumed right after, before
            // the prompt is sent.
            ThisAddIn.PauseSelectionTracker();
            if (!string.IsNullOrEmpty(sel))
            {
                // For example "S!A1:B2, 2 rows x 2 columns" gives the anchor "S!A1:B2".
                string anchorSheet = sel.Split(',')[0]; // "SheetName!A1"
                UndoManager.SaveBeforePrompt(anchorSheet);
                RefreshUndoButton();
            }
            ThisAddIn.ResumeSelectionTracker();

            SetChatStatus("Working...", "busy");

            try
            {
                // Progress and prompts arrive through the callbacks while this is awaited; the
                // returned text, if any, becomes one final assistant message.
                string result = await _orchestrator.SendPromptAsync(input, attachments);
                if (!string.IsNullOrEmpty(result))
                    AddMessage(result, "assistant");
                SetChatStatus("Ready", "");
            }
            catch (Exception ex)
            {
                LogManager.Error("ChatPanel send error", ex);
                AddMessage("Error: " + ex.Message, "error");
                SetChatStatus("Error", "error");
            }
            finally
            {
                // Runs on success, error and cancel alike, restoring Send and stopping the page's
                // typing caret.
                CancelButton.Visibility = Visibility.Collapsed;
                SendButton.Visibility = Visibility.Visible;
                ExecuteJs("stopCaret();");
            }
        }

        // Renders one agent op into the chat history on the UI thread.
        // Assistant text is streamed into the current bubble as it arrives.
        private void OnThinking(ProgressInfo info)
        {
            // Dispatcher.Invoke is synchronous, so the calling thread waits until each op is
            // rendered, which keeps the ops in arrival order.
            if (info == null) return;
            Dispatcher.Invoke(() =>
            {
                switch (info.Type)
                {
                    case "status":
                        if (!string.IsNullOrEmpty(info.Text))
                        {
                            // Only "idle" and "error" end the busy look; any other status text
                            // counts as working.
                            if (info.Text == "idle")
                                SetChatStatus("Ready", "");
                            else if (info.Text == "error")
                                SetChatStatus("Error", "error");
                            else
                                SetChatStatus("Working...", "busy");
                        }
                        break;
                    case "thinking":
                        SetChatStatus("Thinking...", "busy");
                        // Details win over Text when both are set; the thinking text goes to the
                        // page without delta or request id.
                        if (!string.IsNullOrEmpty(info.Details ?? info.Text))
                            AppendThinking(info.Details ?? info.Text, false, null);
                        break;
                    case "text":
                        SetChatStatus("Generating...", "busy");
                        if (!string.IsNullOrEmpty(info.Text))
                            AddMessageStreaming(info.Text);
                        break;
                    case "tool":
                        SetChatStatus("Running tool: " + info.Text, "busy");
                        AddProgressBlock(info.Type, info.Text, info.Details);
                        break;
                    case "tool_use":
                        // The text is '|'-separated with the tool name first. For example "read|x"
                        // shows "Running tool: read"; empty text shows "tool". The whole text goes
                        // to the page.
                        string[] ti = (info.Text ?? "").Split('|');
                        string tname = ti.Length > 0 && !string.IsNullOrEmpty(ti[0]) ? ti[0] : "tool";
                        SetChatStatus("Running tool: " + tname, "busy");
                        if (!string.IsNullOrEmpty(info.Text))
                            ExecuteJs("appendToolUse(" + JsStr(info.Text) + ");");
                        break;
                    case "todo":
                        SetChatStatus("Working...", "busy");
                        if (!string.IsNullOrEmpty(info.Text))
                            ExecuteJs("appendTodos(" + JsStr(info.Text) + ");");
                        break;
                    case "error":
                        SetChatStatus("Error", "error");
                        AddProgressBlock(info.Type, info.Text, info.Details);
                        break;
                    // Unknown op types still show as a progress block, so nothing sent by the
                    // orchestrator is dropped.
                    default:
                        AddProgressBlock(info.Type, info.Text, info.Details);
                        break;
                }
            });
        }

        // --- Undo ---
        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            // Reports the result of UndoManager.Undo in the chat; either way the button state is
            // refreshed.
            try
            {
                AddMessage("↩ Undo...", "system");
                string result = UndoManager.Undo();
                AddMessage(result, "success");
            }
            catch (Exception ex)
            {
                AddMessage("Undo failed: " + ex.Message, "error");
            }
            RefreshUndoButton();
        }

        /// <summary>
        /// Goes through the Dispatcher so it can be called from any thread; a disabled button is
        /// also dimmed to 40% opacity.
        /// </summary>
        private void RefreshUndoButton()
        {
            Dispatcher.Invoke(() =>
            {
                UndoButton.IsEnabled = UndoManager.CanUndo;
                UndoButton.Opacity = UndoButton.IsEnabled ? 1.0 : 0.4;
            });
        }

        // --- Permission prompt ---
        private async Task<string> OnPermissionPromptHandler(string promptText)
        {
            // The gate is shared with question prompts, so only one prompt is shown and awaiting
            // an answer at a time.
            await _permissionGate.WaitAsync();
            try
            {
                // The TCS is published before the prompt appears, so a fast click or Cancel
                // already has a target.
                var tcs = new TaskCompletionSource<string>();
                _permissionTcs = tcs;

                await Dispatcher.InvokeAsync(() =>
                {
                    AddMessage(promptText, "permission");
                    ExecuteJs("showPermission(" + JsStr(promptText) + ");");
                });

                // Completes with the "value" from the page's message, "n" from Cancel, or null
                // when the page sends no value.
                return await tcs.Task; // null or "y"/"n"
            }
            finally
            {
                // Hide prompt only once this decision is made (serialized via gate)
                await Dispatcher.InvokeAsync(() => ExecuteJs("hidePermission();"));
                // Cleared before the gate is released, so the next prompt's TCS can't be
                // overwritten by this one.
                _permissionTcs = null;
                _permissionGate.Release();
            }
        }

        // --- Question prompt (structured): returns one answer list per question,
        // or null when the user skips or cancels.
        private async Task<List<List<string>>> OnQuestionPromptHandler(List<QuestionInfo> questions)
        {
            // Waits for any permission prompt still open before showing the questions.
            await _permissionGate.WaitAsync();
            try
            {
                var tcs = new TaskCompletionSource<string>();
                _questionTcs = tcs;

                // Only null-safe plain values are sent: missing header, question, label or
                // description become empty strings, and missing options an empty array. JsStr then
                // wraps the whole JSON as a string for showQuestions to parse.
                string questionsJson = _jsSerializer.Serialize(questions.Select(q => new Dictionary<string, object>
                {
                    ["header"] = q.Header ?? "",
                    ["question"] = q.Question ?? "",
                    ["multiple"] = q.Multiple,
                    ["custom"] = q.Custom,
                    ["options"] = (q.Options ?? new List<QuestionOptionInfo>()).Select(o => new Dictionary<string, object>
                    {
                        ["label"] = o.Label ?? "",
                        ["description"] = o.Description ?? ""
                    }).ToArray()
                }).ToArray());

                await Dispatcher.InvokeAsync(() =>
                {
                    // The chat keeps a plain-text record of each question, with "Question" used
                    // when there is no header.
                    string summary = string.Join("\n", questions.Select(q =>
                        (string.IsNullOrEmpty(q.Header) ? "Question" : q.Header) + ": " + q.Question));
                    AddMessage(summary, "permission");
                    ExecuteJs("showQuestions(" + JsStr(questionsJson) + ");");
                });

                string resp = await tcs.Task;
                // Null comes from Cancel or from a skip; any other string is parsed, and an
                // unparseable one gives an empty list.
                if (resp == null) return null; // skipped

                return DeserializeAnswers(resp);
            }
            finally
            {
                // The question UI is hidden and the gate released on every path, including skip
                // and error.
                await Dispatcher.InvokeAsync(() => ExecuteJs("hideQuestion();"));
                _questionTcs = null;
                _permissionGate.Release();
            }
        }

        /// <summary>
        /// Reads a JSON array of arrays into a list of string lists. For example [["A"],["B","C"]]
        /// gives [[A],[B,C]]. A non-array item, including a plain string, becomes an empty list;
        /// invalid JSON gives the items read so far, usually none.
        /// </summary>
        private static List<List<string>> DeserializeAnswers(string json)
        {
            var result = new List<List<string>>();
            if (string.IsNullOrEmpty(json)) return result;
            try
            {
                var arr = _jsSerializer.Deserialize<List<object>>(json);
                if (arr == null) return result;
                foreach (var item in arr)
                {
                    var list = new List<string>();
                    var seq = item as System.Collections.IEnumerable;
                    if (seq != null && !(item is string))
                    {
                        // Null values become empty strings and numbers become their text, so every
                        // answer is a string.
                        foreach (var o in seq) list.Add(o?.ToString() ?? "");
                    }
                    result.Add(list);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Expects a JSON object with "type" and "value" from the page. A permission or question
        /// message completes the pending TCS if there is one; a message with no prompt waiting, or
        /// a second answer, is ignored.
        /// </summary>
        private void ChatView_WebMessageReceived(object sender,
            Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var msg = _jsSerializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                if (msg == null) return;
                string msgType = msg.TryGetValue("type", out var t) ? t?.ToString() : null;
                if (msgType == "permission")
                {
                    string choice = msg.TryGetValue("value", out var v) ? v?.ToString() : null;
                    LogManager.Info($"[Permission] User choice from web: {choice}");
                    _permissionTcs?.TrySetResult(choice);
                }
                else if (msgType == "question")
                {
                    string answer = msg.TryGetValue("value", out var v) ? v?.ToString() : null;
                    // Only the first 300 characters of an answer are logged.
                    LogManager.Info($"[Question] User answer from web: {answer?.Substring(0, Math.Min(answer.Length, 300))}");
                    _questionTcs?.TrySetResult(answer);
                }
            }
            catch (Exception ex)
            {
                LogManager.Error("[ChatPanel] WebMessageReceived parse error", ex);
            }
        }

        /// <summary>
        /// Detaches the page handlers, then disposes the WebView2 host; each step has its own guard
        /// so a failure in one still lets the rest run.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                ChatView.WebMessageReceived -= ChatView_WebMessageReceived;
                try
                {
                    if (ChatView.CoreWebView2 != null)
                        ChatView.CoreWebView2.ContextMenuRequested -= ChatView_ContextMenuRequested;
                }
                catch { }
                try { ((System.Windows.Interop.HwndHost)ChatView).Dispose(); } catch { }
            }
            catch { }
        }
    }
}
