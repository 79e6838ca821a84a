/*
 * Backs the sender's main window. It signs the user in, either by restoring a stored session or
 * credentials at startup or through the login form. It keeps a queue of dropped files and folders
 * and sends that queue to the selected receiver through the sender service, alongside chat and
 * settings. Sender-service events are posted onto the Avalonia UI thread, where they update
 * receivers, status and chat. Every send, chat and refresh first goes through
 * EnsureSenderStartedAsync, which validates or renews the session and checks the license before
 * starting the engine. While signed in with a usable license, a background loop asks for receivers
 * every five seconds, and ShutdownAsync stops that loop before cancelling and disposing
 * everything.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeLia.Sender.App;
using ZendeLia.Sender.Core.Models;
using ZendeLia.Sender.Core.Services;

namespace ZendeLia.Sender.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Status dot colours: connected is set once the engine has started, attention when the license
    /// is not usable, and neutral while connecting or signed out.
    /// </summary>
    private static readonly IBrush ConnectedStatusBrush = new SolidColorBrush(Color.Parse("#39A36B"));
    private static readonly IBrush AttentionStatusBrush = new SolidColorBrush(Color.Parse("#D69200"));
    private static readonly IBrush NeutralStatusBrush = new SolidColorBrush(Color.Parse("#7B8797"));

    private readonly JsonSettingsStore _settingsStore;
    private readonly AuthenticationService _authService;
    private readonly DesktopSenderService _senderService;
    private readonly FilePreparationService _filePreparationService;
    /// <summary>
    /// Token passed to every service call and cancelled only in ShutdownAsync; the polling token is
    /// linked to it so shutdown also ends polling.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();
    /// <summary>
    /// Non-null only while a polling loop has been started and not stopped; each
    /// StartRecipientPolling replaces it.
    /// </summary>
    private CancellationTokenSource? _recipientPollCts;
    /// <summary>
    /// Set by ApplySignedInSessionAsync and cleared by sign-out or a failed renewal;
    /// EnsureSenderStartedAsync and EnsureFreshSessionAsync throw while it is null.
    /// </summary>
    private AuthSession? _session;
    /// <summary>
    /// Holds defaults until InitializeAsync loads the saved file; the change handlers below mutate
    /// this same instance and save it whole.
    /// </summary>
    private SenderAppSettings _settings = new();

    /// <summary>
    /// Switches between the login form and the workspace and is one of the gates for sending;
    /// OnIsAuthenticatedChanged also re-evaluates the chat command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendQueued))]
    [NotifyPropertyChangedFor(nameof(ShowLogin))]
    [NotifyPropertyChangedFor(nameof(ShowWorkspace))]
    private bool isAuthenticated;

    /// <summary>
    /// Single-operation gate: sign-in, sign-out and sending set it for their duration, and those
    /// commands plus ClearQueue and RefreshRecipients return early while it is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendQueued))]
    private bool isBusy;

    /// <summary>
    /// Derived from the session's license status by IsUsableP2PLicenseStatus and rechecked on every
    /// session validation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSendQueued))]
    private bool hasUsableP2PLicense;

    [ObservableProperty]
    private bool hideWindowAfterSend;

    [ObservableProperty]
    private bool showBrowserWindow;

    [ObservableProperty]
    private bool showWindowForExternalSend;

    /// <summary>
    /// Changes fan out through OnSelectedRecipientChanged, which also saves the name as the
    /// preferred receiver unless ApplyRecipients made the change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RouteDestinationText))]
    [NotifyPropertyChangedFor(nameof(SendDestinationText))]
    private RecipientItem? selectedRecipient;

    /// <summary>
    /// 0 shows the send flow, 1 the chat and 2 the settings; any other value would show none of the
    /// three panels.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSendFlow))]
    [NotifyPropertyChangedFor(nameof(ShowChatPanel))]
    [NotifyPropertyChangedFor(nameof(ShowSettingsPanel))]
    private int workspaceSection;

    [ObservableProperty]
    private bool hasChatMessages;

    /// <summary>
    /// True only inside ApplyRecipients, so the reselection done there does not overwrite the saved
    /// preferred receiver name.
    /// </summary>
    private bool _refreshingRecipients;
    private const string DownloadsRoot = "https://downloads.transfer-app.example";
    /// <summary>
    /// Shared by every update check; a timeout surfaces as an exception that CheckForUpdatesAsync
    /// catches like any other failure.
    /// </summary>
    private static readonly HttpClient UpdateClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    [ObservableProperty]
    private bool updateAvailable;

    public MainWindowViewModel(
        JsonSettingsStore settingsStore,
        AuthenticationService authService,
        DesktopSenderService senderService,
        FilePreparationService filePreparationService)
    {
        _settingsStore = settingsStore;
        _authService = authService;
        _senderService = senderService;
        _filePreparationService = filePreparationService;

        // Collection changes drive the derived texts and flags, which are computed rather than
        // stored and so need explicit notifications.
        QueuedFiles.CollectionChanged += QueuedFilesOnCollectionChanged;
        Recipients.CollectionChanged += RecipientsOnCollectionChanged;
        ChatMessages.CollectionChanged += ChatMessagesOnCollectionChanged;
        // Each handler is posted to the UI thread rather than run inline, so bound properties and
        // observable collections are only changed there, whatever thread raises the event.
        _senderService.StatusMessage += message => Dispatcher.UIThread.Post(() => StatusText = message);
        _senderService.RecipientsChanged += recipients => Dispatcher.UIThread.Post(() => ApplyRecipients(recipients));
        _senderService.ChatMessageReceived += message => Dispatcher.UIThread.Post(() => HandleChatMessageReceived(message));
    }

    /// <summary>
    /// Raised after a successful send when HideWindowAfterSend is on; what hiding means is left to
    /// whoever subscribes.
    /// </summary>
    public event Action? RequestHide;

    public string VersionText
    {
        get
        {
            // Prefers the informational version, then the assembly version, then "1.0.0"; build
            // metadata after '+' is dropped, so "2.3.1+abc123" displays as "Version 2.3.1".
            var rawVersion = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion
                ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                ?? "1.0.0";

            var cleanVersion = rawVersion.Split('+')[0];
            return $"Version {cleanVersion}";
        }
    }

    public ObservableCollection<QueuedSendFileItem> QueuedFiles { get; } = [];
    public ObservableCollection<RecipientItem> Recipients { get; } = [];
    public ObservableCollection<ChatMessageItem> ChatMessages { get; } = [];

    [ObservableProperty]
    private string username = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private string signedInAs = "Not signed in";

    [ObservableProperty]
    private string statusText = "Ready.";

    [ObservableProperty]
    private IBrush statusIndicatorBrush = NeutralStatusBrush;

    [ObservableProperty]
    private string queueCountText = "No files queued";

    [ObservableProperty]
    private string sendButtonText = "Send";

    [ObservableProperty]
    private string recipientSummary = "No receiver online";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SendModeText))]
    private bool autoSendDroppedFiles = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendChatMessageCommand))]
    private string chatMessageText = string.Empty;

    [ObservableProperty]
    private string chatStatusText = "Select an online receiver to chat.";

    [ObservableProperty]
    private string chatMessageCountText = "No messages";

    [ObservableProperty]
    private bool showNoChatMessages = true;

    public bool ShowLogin => !IsAuthenticated;
    public bool ShowWorkspace => IsAuthenticated;
    public bool ShowSendFlow => WorkspaceSection == 0;
    public bool ShowChatPanel => WorkspaceSection == 1;
    public bool ShowSettingsPanel => WorkspaceSection == 2;
    public bool HasQueuedFiles => QueuedFiles.Count > 0;
    public bool ShowEmptyQueue => !HasQueuedFiles;
    /// <summary>
    /// All five conditions must hold; notifications come from the attributes on the auth, busy and
    /// license fields, from OnSelectedRecipientChanged and from the queue's collection handler.
    /// </summary>
    public bool CanSendQueued => IsAuthenticated && HasUsableP2PLicense && !IsBusy && HasQueuedFiles && SelectedRecipient is not null;
    public string RouteDestinationText => SelectedRecipient?.Name ?? "Waiting for a receiver";
    public string SendDestinationText => SelectedRecipient is not null
        ? $"Directly to {SelectedRecipient.Name}."
        : "Choose a receiver above.";
    public string SendModeText => AutoSendDroppedFiles
        ? "Automatic sending is on. Added files go to your selected receiver."
        : "Automatic sending is off. Review the queue, then choose Send.";
    public string DropHeadingText => "Drop files or folders here";
    public string AutoSendAddedFilesText => "Send added files immediately";
    public string ShowWindowForExternalSendText => App.IsMacOS ? "Show app when sending from Finder or Dock" : "Show app when sending from Explorer";
    public bool ShowBrowserEngineSetting => !App.IsMacOS;
    public string HideWindowAfterSendText => "Hide window after sending";
    public string ExternalSendHelpText => App.IsMacOS
        ? "Drag files or folders onto this window or the Dock icon. In Finder, use Open With > Sender."
        : "Drag files or folders onto this window, use the tray app, or right-click a file or folder in Explorer.";

    /// <summary>
    /// Section switches only change WorkspaceSection; the Show* flags follow through their change
    /// notifications.
    /// </summary>
    [RelayCommand]
    private void OpenSendFlow() => WorkspaceSection = 0;

    [RelayCommand]
    private void OpenChat() => WorkspaceSection = 1;

    [RelayCommand]
    private void OpenSettings() => WorkspaceSection = 2;

    /// <summary>
    /// Order matters. Settings load first so the toggles show saved values, and the login form is
    /// filled from stored credentials. A stored session is preferred, with a stored-credential
    /// login tried only when no session exists. Startup paths are queued last so they can be sent
    /// at once when sign-in succeeded. Any exception from the outer block ends as a status message
    /// rather than escaping.
    /// </summary>
    public async Task InitializeAsync(IEnumerable<string> startupArgs)
    {
        try
        {
            _settings = await _settingsStore.LoadAsync(_shutdownCts.Token);
            // Assigning a value that differs from the current one runs the matching On...Changed
            // handler, which writes it back into _settings and starts a save.
            AutoSendDroppedFiles = _settings.AutoSendDroppedFiles;
            HideWindowAfterSend = _settings.HideWindowAfterSend;
            ShowBrowserWindow = _settings.ShowBrowserWindow;
            ShowWindowForExternalSend = _settings.ShowWindowForExternalSend;

            var savedCredentials = await _authService.LoadStoredCredentialsAsync(_shutdownCts.Token);
            if (savedCredentials is not null)
            {
                Username = savedCredentials.Username;
                Password = savedCredentials.Password;
            }

            var session = await _authService.LoadStoredSessionAsync(_shutdownCts.Token);
            // Automatic login is tried only when credentials exist but no session does; a failure
            // here leaves the app signed out with the form prefilled.
            if (session is null && savedCredentials is not null)
            {
                try
                {
                    session = await _authService.LoginWithStoredCredentialsAsync(_shutdownCts.Token);
                }
                catch
                {
                    // Keep the saved username and password in the login form, but let the user sign in normally.
                }
            }

            if (session is not null)
            {
                await ApplySignedInSessionAsync(session, startEngine: true);
            }
            else
            {
                StatusText = "Sign in once, then drag files here.";
            }

            // Startup arguments that are not existing files or folders, such as switches, are
            // dropped before queueing.
            var entries = startupArgs.Where(FileOrDirectoryExists).ToList();
            if (entries.Count > 0)
            {
                // Immediate sending is requested only when sign-in succeeded; AddPathsAsync still
                // also requires auto-send and a usable license.
                await AddPathsAsync(entries, sendImmediately: IsAuthenticated);
            }
        }
        catch (Exception ex)
        {
            StatusText = ToUserMessage(ex);
        }
    }

    /// <summary>
    /// Each path is trimmed of whitespace and then of quotes, so ` "C:\a b.txt" ` becomes C:\a
    /// b.txt. Missing paths and paths already queued are skipped. Folders are listed as
    /// "&lt;name&gt;.zip" with size 0, while files take their real length. The recipient text is
    /// fixed at add time and later refreshed by UpdateQueuedRecipientTexts.
    /// </summary>
    public async Task AddPathsAsync(IEnumerable<string> paths, bool sendImmediately = false)
    {
        var added = 0;
        // Materialized once so the caller's sequence is enumerated a single time.
        foreach (var candidate in paths.ToList())
        {
            var normalized = candidate.Trim().Trim('"');
            if (!FileOrDirectoryExists(normalized))
            {
                continue;
            }

            // The comparison ignores case, so a path differing only in letter case is treated as a
            // duplicate; repeats within the same call are caught too, because earlier items are
            // already in QueuedFiles.
            if (QueuedFiles.Any(item => string.Equals(item.Path, normalized, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var isDirectory = Directory.Exists(normalized);
            QueuedFiles.Add(new QueuedSendFileItem
            {
                Path = normalized,
                Name = isDirectory ? $"{new DirectoryInfo(normalized).Name}.zip" : Path.GetFileName(normalized),
                Size = isDirectory ? 0 : new FileInfo(normalized).Length,
                IsDirectory = isDirectory,
                RecipientText = BuildQueuedRecipientText()
            });
            added++;
        }

        if (added > 0)
        {
            // When signed in without a usable license, the license message replaces the count
            // message so the user sees why nothing will send.
            if (IsAuthenticated && !HasUsableP2PLicense)
            {
                ShowP2PLicenseStatus();
            }
            else
            {
                StatusText = added == 1 ? "File queued." : $"{added} files queued.";
            }
        }

        UpdateQueueText();
        // When busy, the files are left in the queue. They are sent by the self-restart at the end
        // of SendQueuedAsync, which runs only after a successful batch with auto-send still on.
        if (sendImmediately && AutoSendDroppedFiles && IsAuthenticated && HasUsableP2PLicense)
        {
            if (IsBusy)
            {
                StatusText = added == 1
                    ? "File queued. It will send next."
                    : $"{added} files queued. They will send next.";
            }
            else
            {
                await SendQueuedAsync();
            }
        }
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        // Prevents overlapping sign-in while another operation holds IsBusy.
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StatusText = "Signing in.";
            // IsBusy stays set across the login and the engine start in ApplySignedInSessionAsync,
            // so sending and sign-out are blocked until both finish.
            var session = await _authService.LoginAsync(Username, Password, _shutdownCts.Token);
            await ApplySignedInSessionAsync(session, startEngine: true);
        }
        catch (Exception ex)
        {
            StatusText = $"Sign-in failed: {ToUserMessage(ex)}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            IsBusy = true;
            StopRecipientPolling();
            await _senderService.StopAsync();
            await _authService.SignOutAsync(_shutdownCts.Token);
            _session = null;
            IsAuthenticated = false;
            HasUsableP2PLicense = false;
            StatusIndicatorBrush = NeutralStatusBrush;
            WorkspaceSection = 0;
            SignedInAs = "Not signed in";
            Recipients.Clear();
            ChatMessages.Clear();
            ChatMessageText = string.Empty;
            ChatStatusText = "Select an online receiver to chat.";
            StatusText = "Signed out.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshRecipientsAsync()
    {
        if (!IsAuthenticated || IsBusy)
        {
            return;
        }

        if (!HasUsableP2PLicense)
        {
            ShowP2PLicenseStatus();
            return;
        }

        try
        {
            StatusText = "Refreshing receivers.";
            await EnsureSenderStartedAsync();
            await _senderService.RefreshRecipientsAsync(_shutdownCts.Token);
        }
        catch (Exception ex)
        {
            StatusText = ToUserMessage(ex);
        }
    }

    [RelayCommand]
    private async Task SendQueuedAsync()
    {
        if (IsBusy || !IsAuthenticated || QueuedFiles.Count == 0)
        {
            return;
        }

        if (!HasUsableP2PLicense)
        {
            ShowP2PLicenseStatus();
            return;
        }

        // The receiver name is captured once, so changing the selection during a send does not
        // redirect the current batch.
        var selectedName = SelectedRecipient?.Name;
        if (string.IsNullOrWhiteSpace(selectedName))
        {
            StatusText = "Choose an online receiver first. Your files stay in the queue.";
            return;
        }

        var queuedSnapshot = QueuedFiles.ToList();
        // Starts empty so the finally block can dispose whatever was prepared, whichever step
        // failed.
        IReadOnlyList<PreparedSendFile> prepared = [];
        var sentSnapshot = false;

        try
        {
            IsBusy = true;
            SetQueuedStatus(queuedSnapshot, "Preparing", 0);
            await EnsureSenderStartedAsync();
            prepared = _filePreparationService.Prepare(queuedSnapshot.Select(item => item.Path));
            // Returning here still runs the finally block, which clears IsBusy and refreshes the
            // queue text.
            if (prepared.Count == 0)
            {
                StatusText = "No valid files found.";
                return;
            }

            // Progress<T> posts its callback to the synchronization context captured at
            // construction, so these updates run on the thread that started the send.
            var progress = new Progress<SenderTransferProgress>(transfer =>
            {
                StatusText = transfer.Message;
                SetQueuedStatus(queuedSnapshot, transfer.Message, transfer.Progress);
            });

            await _senderService.SendFilesAsync(prepared, selectedName, progress, _shutdownCts.Token);
            SetQueuedStatus(queuedSnapshot, "Sent", 100);
            RemoveQueuedItems(queuedSnapshot);
            sentSnapshot = true;
            StatusText = $"Saved by {selectedName}.";

            if (HideWindowAfterSend)
            {
                RequestHide?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // On failure the whole snapshot is marked Failed and kept in the queue for a manual
            // retry.
            SetQueuedStatus(queuedSnapshot, "Failed", 0);
            StatusText = ToUserMessage(ex);
        }
        finally
        {
            foreach (var file in prepared)
            {
                file.Dispose();
            }

            IsBusy = false;
            UpdateQueueText();

            // Only a successful batch triggers another one, so a failing send does not keep
            // retrying by itself.
            if (sentSnapshot && AutoSendDroppedFiles && IsAuthenticated && QueuedFiles.Count > 0)
            {
                // Not awaited. The new call sees IsBusy already cleared above and starts with the
                // files that arrived during this batch.
                _ = SendQueuedAsync();
            }
        }
    }

    [RelayCommand]
    private void ClearQueue()
    {
        // Ignored while busy so the snapshot being sent is not cleared underneath the send.
        if (IsBusy)
        {
            return;
        }

        QueuedFiles.Clear();
        StatusText = "Queue cleared.";
    }

    [RelayCommand(CanExecute = nameof(CanSendChatMessage))]
    private async Task SendChatMessageAsync()
    {
        var message = ChatMessageText.Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        try
        {
            await EnsureSenderStartedAsync();
            await _senderService.SendChatMessageAsync(SelectedRecipient?.Name ?? _settings.PreferredRecipientName, message, _shutdownCts.Token);
            ChatMessages.Add(ChatMessageItem.Outgoing(SignedInAs, message));
            ChatMessageText = string.Empty;
            ChatStatusText = "Message sent.";
        }
        catch (Exception ex)
        {
            ChatStatusText = ToUserMessage(ex);
            StatusText = ChatStatusText;
        }
    }

    [RelayCommand]
    private void ClearChat()
    {
        ChatMessages.Clear();
        ChatStatusText = SelectedRecipient is null ? "Select an online receiver to chat." : $"Chat with {SelectedRecipient.Name}.";
    }

    private bool CanSendChatMessage()
    {
        // Requires the selected receiver to be connected, so an offline selection disables chat
        // even with text entered.
        return IsAuthenticated && HasUsableP2PLicense && SelectedRecipient?.IsConnected == true && !string.IsNullOrWhiteSpace(ChatMessageText);
    }

    /// <summary>
    /// Marks the user signed in even when the license is unusable. In that case the engine and
    /// polling are stopped and the attention status is shown. startEngine is false on the renewal
    /// path because its caller, EnsureSenderStartedAsync, starts the engine itself afterwards.
    /// </summary>
    private async Task ApplySignedInSessionAsync(AuthSession session, bool startEngine)
    {
        _session = session;
        IsAuthenticated = true;
        // The display name falls back to the email when the username is blank.
        var signedInName = string.IsNullOrWhiteSpace(session.Username) ? session.Email : session.Username;
        SignedInAs = $"Signed in as {signedInName}";
        HasUsableP2PLicense = IsUsableP2PLicenseStatus(session.LicenseStatus);

        if (!HasUsableP2PLicense)
        {
            StopRecipientPolling();
            await _senderService.StopAsync();
            ShowP2PLicenseStatus();
            return;
        }

        if (startEngine)
        {
            StatusIndicatorBrush = NeutralStatusBrush;
            StatusText = "Connecting to P2P.";
            await EnsureSenderStartedAsync();
            StartRecipientPolling();
            StatusIndicatorBrush = ConnectedStatusBrush;
            StatusText = "P2P connection is ready.";
        }
    }

    /// <summary>
    /// Runs before every send, chat and manual refresh. It renews the session if needed and turns
    /// an unusable license into an exception whose text callers show through ToUserMessage. It
    /// saves the browser-window setting before StartAsync so the engine receives the current value.
    /// </summary>
    private async Task EnsureSenderStartedAsync()
    {
        if (_session is null)
        {
            throw new InvalidOperationException("Sign in first.");
        }

        await EnsureFreshSessionAsync();

        if (!HasUsableP2PLicense)
        {
            throw new InvalidOperationException(BuildP2PLicenseStatusText(_session.LicenseStatus));
        }

        _settings.ShowBrowserWindow = ShowBrowserWindow;
        await _settingsStore.SaveAsync(_settings, _shutdownCts.Token);
        await _senderService.StartAsync(_session, _settings, _shutdownCts.Token);
    }

    /// <summary>
    /// A valid session only recomputes the license flag. An invalid one stops polling and the
    /// engine, then tries the stored credentials. A thrown error or a null result leaves the app
    /// signed out and throws InvalidOperationException. Success applies the new session without
    /// starting the engine.
    /// </summary>
    private async Task EnsureFreshSessionAsync()
    {
        if (_session is null)
        {
            throw new InvalidOperationException("Sign in first.");
        }

        if (await _authService.ValidateSessionAsync(_session, _shutdownCts.Token))
        {
            HasUsableP2PLicense = IsUsableP2PLicenseStatus(_session.LicenseStatus);
            return;
        }

        StopRecipientPolling();
        await _senderService.StopAsync();

        AuthSession? refreshedSession;
        try
        {
            refreshedSession = await _authService.LoginWithStoredCredentialsAsync(_shutdownCts.Token);
        }
        catch (Exception ex)
        {
            SetSignedOutAfterExpiredSession();
            throw new InvalidOperationException("Your JALDEVIO session expired and automatic sign-in failed. Sign in again.", ex);
        }

        if (refreshedSession is null)
        {
            SetSignedOutAfterExpiredSession();
            throw new InvalidOperationException("Your JALDEVIO session expired. Sign in again to continue sending.");
        }

        await ApplySignedInSessionAsync(refreshedSession, startEngine: false);
        // Polling stopped above resumes with the new session. It refreshes once the engine runs.
        if (HasUsableP2PLicense)
        {
            StartRecipientPolling();
        }
    }

    /// <summary>
    /// Partial sign-out used after a failed renewal: unlike SignOutAsync, it keeps chat messages
    /// and the workspace section and does not call the authentication service.
    /// </summary>
    private void SetSignedOutAfterExpiredSession()
    {
        _session = null;
        IsAuthenticated = false;
        HasUsableP2PLicense = false;
        StatusIndicatorBrush = NeutralStatusBrush;
        SignedInAs = "Not signed in";
        Recipients.Clear();
    }

    /// <summary>
    /// Called without awaiting from the change handlers, so catching here keeps a failed write from
    /// becoming an unobserved faulted task.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        try
        {
            await _settingsStore.SaveAsync(_settings, _shutdownCts.Token);
        }
        catch
        {
            // UI preference persistence is best-effort.
        }
    }

    /// <summary>
    /// The chat command's CanExecute depends on these flags, and generated properties do not
    /// re-evaluate it by themselves.
    /// </summary>
    partial void OnIsAuthenticatedChanged(bool value)
    {
        SendChatMessageCommand.NotifyCanExecuteChanged();
    }

    partial void OnHasUsableP2PLicenseChanged(bool value)
    {
        SendChatMessageCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each toggle writes into the shared _settings and saves the whole object, including the other
    /// current values.
    /// </summary>
    partial void OnAutoSendDroppedFilesChanged(bool value)
    {
        _settings.AutoSendDroppedFiles = value;
        _ = SaveSettingsAsync();
    }

    partial void OnHideWindowAfterSendChanged(bool value)
    {
        _settings.HideWindowAfterSend = value;
        _ = SaveSettingsAsync();
    }

    partial void OnShowBrowserWindowChanged(bool value)
    {
        _settings.ShowBrowserWindow = value;
        _ = SaveSettingsAsync();
    }

    partial void OnShowWindowForExternalSendChanged(bool value)
    {
        _settings.ShowWindowForExternalSend = value;
        _ = SaveSettingsAsync();
    }

    /// <summary>
    /// A user change, including clearing the selection to null, is saved as the preferred receiver.
    /// Selections made while ApplyRecipients rebuilds the list are not saved. Everything derived
    /// from the selection is then refreshed.
    /// </summary>
    partial void OnSelectedRecipientChanged(RecipientItem? value)
    {
        if (!_refreshingRecipients)
        {
            _settings.PreferredRecipientName = value?.Name;
            _ = SaveSettingsAsync();
        }

        OnPropertyChanged(nameof(CanSendQueued));
        UpdateRecipientSummary();
        UpdateQueueText();
        UpdateQueuedRecipientTexts();
        UpdateChatStatus();
        SendChatMessageCommand.NotifyCanExecuteChanged();
    }

    private void ApplyRecipients(IReadOnlyList<SenderRecipient> recipients)
    {
        // The remembered name comes from the current selection, or from settings when nothing is
        // selected, such as at first load.
        var previousName = SelectedRecipient?.Name ?? _settings.PreferredRecipientName;
        _refreshingRecipients = true;
        try
        {
            Recipients.Clear();
            // Connected receivers come first, then all are sorted by name ignoring case, so [b
            // offline, A online, c online] becomes A, c, b.
            foreach (var recipient in recipients.OrderByDescending(r => r.IsConnected).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            {
                Recipients.Add(new RecipientItem
                {
                    Name = recipient.Name,
                    IsConnected = recipient.IsConnected,
                    IsSelected = recipient.IsSelected
                });
            }

            // Each rebuild creates new items, so the selection is matched by name. If that name is
            // gone, the selection becomes null but the preferred name stays saved, so the summary
            // reports it as offline.
            SelectedRecipient = Recipients.FirstOrDefault(r => string.Equals(r.Name, previousName, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _refreshingRecipients = false;
        }

        UpdateRecipientSummary();
    }

    /// <summary>
    /// The queue's derived flags are computed properties, so they are announced here on every add,
    /// remove or clear.
    /// </summary>
    private void QueuedFilesOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateQueueText();
        OnPropertyChanged(nameof(HasQueuedFiles));
        OnPropertyChanged(nameof(ShowEmptyQueue));
        OnPropertyChanged(nameof(CanSendQueued));
    }

    /// <summary>
    /// Runs on every Clear and Add during ApplyRecipients, keeping summary, queue labels and chat
    /// state in step with the list.
    /// </summary>
    private void RecipientsOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateRecipientSummary();
        UpdateQueuedRecipientTexts();
        UpdateChatStatus();
        SendChatMessageCommand.NotifyCanExecuteChanged();
    }

    private void ChatMessagesOnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateChatMessageCount();
    }

    /// <summary>
    /// Counts map to both labels, so 3 gives "3 files queued" and "Send 3 files".
    /// </summary>
    private void UpdateQueueText()
    {
        var count = QueuedFiles.Count;
        QueueCountText = count switch
        {
            0 => "No files queued",
            1 => "1 file queued",
            _ => $"{count} files queued"
        };
        SendButtonText = count switch
        {
            0 => "Send",
            1 => "Send 1 file",
            _ => $"Send {count} files"
        };
    }

    private void UpdateRecipientSummary()
    {
        // Falls back to the saved preferred name when nothing is selected, which is how a
        // remembered but missing receiver is reported as offline.
        RecipientSummary = SelectedRecipient is not null
            ? $"{SelectedRecipient.Name} - {SelectedRecipient.StatusText}"
            : !string.IsNullOrWhiteSpace(_settings.PreferredRecipientName)
                ? $"{_settings.PreferredRecipientName} is offline. Open Receiver or choose another device."
                : "Choose a receiver. Keep Receiver open on the other device.";
    }

    /// <summary>
    /// A selected but unconnected receiver keeps its name with a waiting note, so files can be
    /// queued before it connects.
    /// </summary>
    private string BuildQueuedRecipientText()
    {
        if (SelectedRecipient is null)
        {
            return "To: no receiver selected";
        }

        return SelectedRecipient.IsConnected
            ? $"To: {SelectedRecipient.Name}"
            : $"To: {SelectedRecipient.Name} (waiting for connection)";
    }

    /// <summary>
    /// The same text goes to every queued item, including items already sending.
    /// </summary>
    private void UpdateQueuedRecipientTexts()
    {
        var recipientText = BuildQueuedRecipientText();
        foreach (var item in QueuedFiles)
        {
            item.RecipientText = recipientText;
        }
    }

    private void UpdateChatStatus()
    {
        // A selected receiver that is not connected gets its own message, separate from having no
        // selection at all.
        ChatStatusText = SelectedRecipient switch
        {
            null => "Select an online receiver to chat.",
            { IsConnected: true } recipient => $"Chat with {recipient.Name}.",
            _ => "Receiver is not connected yet."
        };
    }

    private void UpdateChatMessageCount()
    {
        var count = ChatMessages.Count;
        // The two flags are kept opposite so the view can bind both the list and its empty
        // placeholder.
        HasChatMessages = count > 0;
        ShowNoChatMessages = count == 0;
        ChatMessageCountText = count switch
        {
            0 => "No messages",
            1 => "1 message",
            _ => $"{count} messages"
        };
    }

    private void HandleChatMessageReceived(SenderChatMessage message)
    {
        // Incoming messages are appended whatever receiver is selected or section is shown, and
        // they are echoed to the main status line.
        ChatMessages.Add(ChatMessageItem.Incoming(message));
        ChatStatusText = $"Message from {message.SenderName}.";
        StatusText = ChatStatusText;
    }

    private void ShowP2PLicenseStatus()
    {
        StatusIndicatorBrush = AttentionStatusBrush;
        // After the session is cleared, the status is null and maps to the "could not be verified"
        // text.
        StatusText = BuildP2PLicenseStatusText(_session?.LicenseStatus);
    }

    private static bool IsUsableP2PLicenseStatus(string? status)
    {
        // Only these two statuses count as usable, compared ignoring case; null and any other
        // value are unusable.
        return string.Equals(status, "Active", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "PendingCancellation", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildP2PLicenseStatusText(string? status)
    {
        // "Missing" means not found; null, blank or "Unknown" means unverified; anything else,
        // such as "Expired", is reported as not active.
        if (string.Equals(status, "Missing", StringComparison.OrdinalIgnoreCase))
        {
            return "P2P license not found. Check your account or contact support.";
        }

        if (string.IsNullOrWhiteSpace(status) || string.Equals(status, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return "P2P license could not be verified. Try signing in again.";
        }

        return "P2P license is not active. Renew it at p2p.transfer-app.example.";
    }

    private void SetAllQueuedStatus(string status, double progress)
    {
        // Applies to the whole current queue, unlike SendQueuedAsync, which marks only its
        // snapshot.
        SetQueuedStatus(QueuedFiles, status, progress);
    }

    private static void SetQueuedStatus(IEnumerable<QueuedSendFileItem> items, string status, double progress)
    {
        foreach (var item in items)
        {
            item.Status = status;
            item.Progress = progress;
        }
    }

    private void RemoveQueuedItems(IEnumerable<QueuedSendFileItem> items)
    {
        // Copying first lets callers pass QueuedFiles itself; items already removed are simply not
        // found by Remove.
        foreach (var item in items.ToList())
        {
            QueuedFiles.Remove(item);
        }
    }

    private void StartRecipientPolling()
    {
        // Any earlier loop is cancelled first so only the newest token is live; the new token is
        // linked to shutdown so ShutdownAsync ends it too.
        StopRecipientPolling();
        _recipientPollCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCts.Token);
        _ = PollRecipientsAsync(_recipientPollCts.Token);
    }

    private void StopRecipientPolling()
    {
        // Cancel runs before Dispose so the running loop sees the request; setting null makes a
        // second call do nothing.
        _recipientPollCts?.Cancel();
        _recipientPollCts?.Dispose();
        _recipientPollCts = null;
    }

    private async Task PollRecipientsAsync(CancellationToken cancellationToken)
    {
        // When signed out or the engine is not running, the loop skips the refresh but keeps
        // waiting five seconds between checks.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (IsAuthenticated && _senderService.IsRunning)
                {
                    await _senderService.RefreshRecipientsAsync(cancellationToken);
                }
            }
            catch
            {
                // Keep the UI usable if the backend dips for a moment.
            }

            try
            {
                // Cancellation during the refresh lands in the catch above; the delay then throws
                // at once on the cancelled token, so the loop ends here.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static bool FileOrDirectoryExists(string path)
    {
        // Both checks return false rather than throwing for null or malformed paths, so bad input
        // is simply skipped.
        return File.Exists(path) || Directory.Exists(path);
    }

    private static string ToUserMessage(Exception ex)
    {
        // Blank messages become a generic text. Two specific markers map to a fixed retry hint.
        // Otherwise only the first non-empty line is kept, capped at 180 characters: a
        // 200-character line becomes its first 179 characters plus "...".
        var value = ex.Message.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Something went wrong.";
        }

        if (value.Contains("queue-send-button", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("intercepts pointer events", StringComparison.OrdinalIgnoreCase))
        {
            return "Could not start the send. Refresh receivers and try again.";
        }

        var firstLine = value.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
        if (!string.IsNullOrWhiteSpace(firstLine))
        {
            value = firstLine;
        }

        return value.Length <= 180 ? value : $"{value[..179]}...";
    }

    public async Task ShutdownAsync()
    {
        // Polling stops, then the shared token is cancelled so pending calls end before the sender
        // service is disposed. The token source is disposed last because reading its Token
        // afterwards throws ObjectDisposedException.
        StopRecipientPolling();
        _shutdownCts.Cancel();
        await _senderService.DisposeAsync();
        _shutdownCts.Dispose();
    }
    /// <summary>
    /// Any non-Windows system is treated as macOS here, split by process architecture;
    /// CheckForUpdatesAsync returns early on other systems before using this.
    /// </summary>
    private static string UpdatePlatform => OperatingSystem.IsWindows()
        ? "windows"
        : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "macos-arm64" : "macos-x64";

    [ObservableProperty]
    private string updateStatus = "";

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // The flag resets first so a stale true cannot enable DownloadUpdate during or after a
        // failed check.
        UpdateStatus = "Checking for updates...";
        UpdateAvailable = false;
        try
        {
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
            {
                UpdateStatus = "Find Linux releases on transfer-app.example/p2p.";
                return;
            }
            var release = await UpdateClient.GetFromJsonAsync<DesktopRelease>($"{DownloadsRoot}/updates/sender/{UpdatePlatform}.json");
            // A missing body or an unparsable version throws and ends in the same generic failure
            // message as network errors.
            if (!Version.TryParse(release?.LatestVersion, out var latest))
            {
                throw new InvalidOperationException("Invalid release information.");
            }
            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            UpdateAvailable = latest > new Version(current.Major, current.Minor, current.Build);
            UpdateStatus = UpdateAvailable ? $"Version {latest} is available." : "You have the latest version.";
        }
        catch
        {
            UpdateStatus = "Could not check for updates. Check your connection and try again.";
        }
    }

    [RelayCommand]
    private void DownloadUpdate()
    {
        // Works only after a check found a newer version, so the URL always uses a platform that
        // the check resolved.
        if (!UpdateAvailable)
        {
            return;
        }
        var fileName = OperatingSystem.IsWindows() ? "setup.exe" : "installer.dmg";
        try
        {
            // UseShellExecute hands the URL to the system's default handler, so the download
            // happens outside the app; a launch failure falls back to a text pointing at the site.
            Process.Start(new ProcessStartInfo($"{DownloadsRoot}/sender/{UpdatePlatform}/{fileName}") { UseShellExecute = true });
            UpdateStatus = "Download opened. Finish active transfers before installing the update.";
        }
        catch
        {
            UpdateStatus = "Open transfer-app.example/p2p to download the update.";
        }
    }

    /// <summary>
    /// GetFromJsonAsync uses web serializer defaults, so a camelCase "latestVersion" property in
    /// the JSON binds to this member.
    /// </summary>
    private sealed record DesktopRelease(string LatestVersion);
}
