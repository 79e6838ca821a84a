/*
 * Runs a Playwright-controlled Chromium page on a web send route so the desktop app can send files
 * and chat messages to receivers listed on that page. Every public operation goes through
 * EnsurePageAsync, which needs the session and settings that StartAsync stores, and which reuses
 * the open page or builds a fresh browser, context and page. Sending walks a fixed chain: wait for
 * the page, wait for a receiver, pick it in the chooser, wait for an open data channel, queue
 * files, click send, then poll until the receiver's ACKs arrive. Incoming chat is captured by an
 * injected script into a window queue, which a background loop drains every 750 ms and raises as
 * ChatMessageReceived. The page, context and browser are torn down together; the Playwright
 * instance survives that until StopAsync.
 */
using System.Text.Json;
using Microsoft.Playwright;
using ZendeLia.Sender.Core.Models;

namespace ZendeLia.Sender.Core.Services;

public sealed class DesktopSenderService : IAsyncDisposable
{
    /// <summary>
    /// Written into the page's local storage as this device's name, and used with the legacy name
    /// below to drop this sender's own entry from the receiver list.
    /// </summary>
    private const string DesktopSenderDeviceName = "JALDEVIO Sender";
    private const string LegacyDesktopSenderDeviceName = "Desktop Sender";
    /// <summary>
    /// Web defaults match property names without regard to case, so camelCase keys from page
    /// scripts such as ok, peerId or isComplete bind to the PascalCase properties of the result
    /// classes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Appended after the configured frontend URL when building send routes; since only the first
    /// route is opened, these bases are used only when the configured URL is empty or white space.
    /// </summary>
    private static readonly string[] DevelopmentFrontendUrls =
    [
        "https://localhost:7127",
        "http://localhost:5177"
    ];

    /// <summary>
    /// Only P2PFrontendUrl is read, when building the send route.
    /// </summary>
    private readonly ApiOptions _options;
    /// <summary>
    /// Created lazily by EnsurePageAsync and kept across page rebuilds; only StopAsync disposes it
    /// and sets it to null.
    /// </summary>
    private IPlaywright? _playwright;
    /// <summary>
    /// The browser, context and page are created together in EnsurePageAsync and closed and nulled
    /// together in DisposeBrowserArtifactsAsync.
    /// </summary>
    private IBrowser? _browser;
    private IBrowserContext? _context;
    private IPage? _page;
    /// <summary>
    /// Set only by StartAsync; EnsurePageAsync refuses to run while this or the settings are null.
    /// </summary>
    private AuthSession? _session;
    private SenderAppSettings? _settings;
    /// <summary>
    /// Owned by StartChatPolling and StopChatPolling; at most one poll loop is tied to it at a
    /// time.
    /// </summary>
    private CancellationTokenSource? _chatPollCts;

    public DesktopSenderService(ApiOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Subscribers can be called from Playwright's page event callbacks and from the background
    /// chat poll loop, not only from the thread that called a public method.
    /// </summary>
    public event Action<string>? StatusMessage;
    public event Action<IReadOnlyList<SenderRecipient>>? RecipientsChanged;
    public event Action<SenderChatMessage>? ChatMessageReceived;

    /// <summary>
    /// False before the first start, after StopAsync, and when the browser closed the page; the
    /// next public call then rebuilds it through EnsurePageAsync.
    /// </summary>
    public bool IsRunning => _page is { IsClosed: false };

    /// <summary>
    /// The session token is written only when a new browser context is made, so calling this again
    /// while a page is still open reuses that page and does not apply a new token.
    /// </summary>
    public async Task StartAsync(AuthSession session, SenderAppSettings settings, CancellationToken cancellationToken = default)
    {
        _session = session;
        _settings = settings;

        // Must come after storing the session and settings, because EnsurePageAsync throws while
        // either is null.
        var page = await EnsurePageAsync(cancellationToken);
        try
        {
            // Waits up to 15 seconds for the page's signaling socket to be open; a timeout comes
            // back as an InvalidOperationException with a user-facing message.
            await WaitForSignalingConnectedAsync(page, cancellationToken);
        }
        catch
        {
            // A page whose signaling never connected is not kept either.
            await DisposeBrowserArtifactsAsync();
            // The session and settings stay stored, so a later public call can try to open the
            // page again.
            throw;
        }

        // Publishes the first receiver list through RecipientsChanged.
        await RefreshRecipientsAsync(cancellationToken);
    }

    public async Task StopAsync()
    {
        await DisposeBrowserArtifactsAsync();
        _playwright?.Dispose();
        _playwright = null;
    }

    /// <summary>
    /// Reinstalls the chat bridge on each call; the script checks its own flags, so repeat calls
    /// neither wrap twice nor start a second timer, and a reloaded page gets the bridge back. Every
    /// .peer-item on the page is read, this sender's own device names are filtered out before
    /// de-duplication, and RecipientsChanged fires on every call even when the list has not
    /// changed.
    /// </summary>
    public async Task<IReadOnlyList<SenderRecipient>> RefreshRecipientsAsync(CancellationToken cancellationToken = default)
    {
        var page = await EnsurePageAsync(cancellationToken);
        await WaitForSendPageReadyAsync(page, cancellationToken);
        await InstallNativeChatBridgeAsync(page, cancellationToken);
        var candidates = await ReadRecipientCandidatesAsync(page.Locator(".peer-item"));
        var recipients = RecipientSelectionPolicy.BuildUniqueRecipients(
            candidates.Where(candidate => !IsDesktopSenderRecipient(candidate.Name)));
        RecipientsChanged?.Invoke(recipients);
        return recipients;
    }

    public async Task SendFilesAsync(
        IReadOnlyList<PreparedSendFile> files,
        string preferredRecipientName,
        IProgress<SenderTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // An empty list is rejected before the browser is touched.
        if (files.Count == 0)
        {
            throw new InvalidOperationException("No files selected.");
        }

        var page = await EnsurePageAsync(cancellationToken);
        await WaitForSendPageReadyAsync(page, cancellationToken);
        // Polls for up to 45 seconds and returns only a non-empty list, which SelectRecipientAsync
        // relies on for its final fallback.
        var recipients = await WaitForAnyRecipientAsync(page, cancellationToken);
        var recipientName = await SelectRecipientAsync(page, recipients, preferredRecipientName, cancellationToken);

        // Reports 5 percent once a receiver is chosen; the progress reports sent while waiting for
        // completion never go below 10.
        progress?.Report(new SenderTransferProgress { Progress = 5, Message = $"Receiver selected: {recipientName}" });
        // Any open data channel on the page satisfies this wait, not one tied to the chosen
        // receiver.
        await WaitForOpenDataChannelAsync(page, cancellationToken);
        // The chooser is closed again before the file input is used; the close step does not fail
        // when nothing is open.
        await ClosePeerChooserModalAsync(page, cancellationToken);

        var paths = files.Select(file => file.Path).ToArray();
        StatusMessage?.Invoke($"Queueing {files.Count} file(s).");
        // Sets the files directly on the #fileInput element, which only has to be attached, not
        // visible; the paths come straight from the prepared files.
        await page.Locator("#fileInput").SetInputFilesAsync(paths, new LocatorSetInputFilesOptions
        {
            Timeout = 60_000
        });

        // Waits up to 60 seconds for the queue's send button to exist and be enabled once the page
        // has taken the files.
        await WaitForSendButtonAsync(page, cancellationToken);
        await ClosePeerChooserModalAsync(page, cancellationToken);
        // Snapshot of the page's ACK counter before sending; only ACK events with a higher
        // sequence count toward this transfer, so ACKs left over from earlier sends are ignored. A
        // missing helper or counter reads as 0.
        var ackSequenceBeforeSend = await page.EvaluateAsync<int>("() => Number(window.WebRTCHelper?.senderAckSequence || 0)");

        StatusMessage?.Invoke($"Sending to {recipientName}.");
        // Clicks through the DOM's click() inside the page instead of Playwright's ClickAsync, so
        // Playwright's visibility and overlay checks are skipped.
        await page.Locator("button.queue-send-button").First.EvaluateAsync("button => button.click()", new LocatorEvaluateOptions
        {
            Timeout = 30_000
        });
        await WaitForSendCompletionAsync(page, files, ackSequenceBeforeSend, progress, cancellationToken);
        StatusMessage?.Invoke("Transfer complete.");
        // Refreshes the list after the transfer so RecipientsChanged reflects the page's current
        // state.
        await RefreshRecipientsAsync(cancellationToken);
    }

    /// <summary>
    /// The receiver chosen here only drives the chooser UI; the peer that gets the message is
    /// picked by the page's sendChatMessageToFirstOpenPeer function, and no peer id is passed from
    /// here.
    /// </summary>
    public async Task SendChatMessageAsync(
        string? preferredRecipientName,
        string content,
        CancellationToken cancellationToken = default)
    {
        // Blank or white-space text is rejected; the text sent is trimmed.
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new InvalidOperationException("Type a chat message first.");
        }

        var page = await EnsurePageAsync(cancellationToken);
        await WaitForSendPageReadyAsync(page, cancellationToken);
        await InstallNativeChatBridgeAsync(page, cancellationToken);
        var recipients = await WaitForAnyRecipientAsync(page, cancellationToken);
        var recipientName = await SelectRecipientAsync(page, recipients, preferredRecipientName, cancellationToken);
        await WaitForOpenDataChannelAsync(page, cancellationToken);
        await ClosePeerChooserModalAsync(page, cancellationToken);

        // The script returns ok as false when the helper function is missing or returns an empty
        // peer id, and the result comes back as a JSON string.
        var resultJson = await page.EvaluateAsync<string>(
            """
message => JSON.stringify((() => {
    const helper = window.WebRTCHelper;
    if (!helper?.sendChatMessageToFirstOpenPeer) {
        return { peerId: "", ok: false };
    }

    const peerId = helper.sendChatMessageToFirstOpenPeer(message) || "";
    return { peerId, ok: !!peerId };
})())
""",
            content.Trim());
        // A null result falls back to a default object whose Ok is false, which leads to the
        // exception below.
        var result = JsonSerializer.Deserialize<ChatSendResult>(resultJson, JsonOptions) ?? new ChatSendResult();

        if (!result.Ok)
        {
            throw new InvalidOperationException("No open chat connection to a receiver.");
        }

        StatusMessage?.Invoke($"Chat sent to {recipientName}.");
        await RefreshRecipientsAsync(cancellationToken);
    }

    /// <summary>
    /// Shape of the JSON object returned by the chat send script.
    /// </summary>
    private sealed class ChatSendResult
    {
        public bool Ok { get; set; }
        public string PeerId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns the open page or builds a new one; a new page is returned only after it reached the
    /// send route, got the chat bridge installed and started chat polling.
    /// </summary>
    private async Task<IPage> EnsurePageAsync(CancellationToken cancellationToken)
    {
        if (_session == null || _settings == null)
        {
            throw new InvalidOperationException("Sign in before starting the sender.");
        }

        if (_page is { IsClosed: false })
        {
            return _page;
        }

        // Clears whatever is left from a closed page, such as its context and browser, before new
        // ones are launched; an existing Playwright instance is kept.
        await DisposeBrowserArtifactsAsync();
        _playwright ??= await Playwright.CreateAsync();

        // ShowBrowserWindow chooses between a visible window and a headless, off-screen launch.
        _browser = await LaunchBrowserAsync(_playwright, _settings.ShowBrowserWindow);
        _context = await CreateBrowserContextAsync(_browser, _session);
        _page = await CreatePageAsync(_context);

        // The route sequence is lazy and First takes only the first entry; the development bases
        // are never blank, so the sequence always has one.
        var url = BuildSendCandidateUrls().First();
        StatusMessage?.Invoke($"Opening sender route: {url}");
        try
        {
            await NavigateToSendRouteAsync(_page, url, cancellationToken);
            await InstallNativeChatBridgeAsync(_page, cancellationToken);
        }
        catch
        {
            // A page that never became ready is not kept, so the next call opens the route again.
            await DisposeBrowserArtifactsAsync();
            throw;
        }

        // Polling starts only after navigation and bridge setup succeed; StartChatPolling cancels
        // any earlier loop first.
        StartChatPolling(_page);
        return _page;
    }

        /// <summary>
        /// The init script runs in each new document of this context before the page's own scripts,
        /// so the token, device name and sender-mode flag are already in local storage when the app
        /// starts.
        /// </summary>
        private async Task<IBrowserContext> CreateBrowserContextAsync(IBrowser browser, AuthSession session)
        {
            var context = await browser.NewContextAsync(new BrowserNewContextOptions
            {
                AcceptDownloads = false,
                IgnoreHTTPSErrors = false,
                ViewportSize = new ViewportSize { Width = 1280, Height = 900 }
            });

            // Serializing to JSON turns the values into valid JavaScript string literals, so
            // quotes or backslashes in them cannot break the script.
            var tokenJson = JsonSerializer.Serialize(session.Token);
            var deviceNameJson = JsonSerializer.Serialize(DesktopSenderDeviceName);
            // With the $$ raw string, {{ }} marks the interpolated values while single braces stay
            // literal JavaScript; the try block ignores pages where local storage throws.
            await context.AddInitScriptAsync($$"""
    (() => {
        try {
            localStorage.setItem("authToken", {{tokenJson}});
            localStorage.setItem("jaldevio.deviceName", {{deviceNameJson}});
            localStorage.setItem("desktopSenderMode", "true");
        } catch {}
    })();
    """);

            return context;
    }

        /// <summary>
        /// Wires page events into StatusMessage: console errors and warnings pass a text filter,
        /// page errors are always reported, and failed requests are reported only for chosen URLs
        /// and failure kinds.
        /// </summary>
        private async Task<IPage> CreatePageAsync(IBrowserContext context)
        {
            var page = await context.NewPageAsync();
            page.Console += (_, message) =>
            {
                if ((message.Type == "error" || message.Type == "warning") &&
                    ShouldSurfaceBrowserMessage(message.Text))
                {
                    StatusMessage?.Invoke($"Browser: {message.Text}");
                }
            };
            page.PageError += (_, error) => StatusMessage?.Invoke($"Sender page error: {error}");
            page.RequestFailed += (_, request) =>
            {
                if (!ShouldSurfaceRequestUrl(request.Url) ||
                    !ShouldSurfaceRequestFailure(request.Failure))
                {
                    return;
                }

                StatusMessage?.Invoke($"Request failed: {request.Method} {request.Url} ({request.Failure})");
            };
            return page;
    }

    /// <summary>
    /// Waits for DOMContentLoaded within 30 seconds, then for the file input, which is the actual
    /// readiness check.
    /// </summary>
    private async Task NavigateToSendRouteAsync(IPage page, string url, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            await page.GotoAsync(url, new PageGotoOptions
            {
                WaitUntil = WaitUntilState.DOMContentLoaded,
                Timeout = 30_000
            });
        }
        catch (PlaywrightException ex) when (IsInterruptedNavigation(ex) &&
                                             !page.Url.StartsWith("chrome-error://", StringComparison.OrdinalIgnoreCase))
        {
        }

        // Reached also after an interrupted or aborted navigation, as long as the page did not
        // land on a browser error page; readiness is then judged only by the file input appearing.
        await WaitForSendPageReadyAsync(page, cancellationToken);
    }

    /// <summary>
    /// Attached state is enough, so a hidden file input counts as ready; waits up to 60 seconds.
    /// </summary>
    private async Task WaitForSendPageReadyAsync(IPage page, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await page.WaitForSelectorAsync("#fileInput", new PageWaitForSelectorOptions
        {
            State = WaitForSelectorState.Attached,
            Timeout = 60_000
        });
    }

    private static async Task WaitForSignalingConnectedAsync(IPage page, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            await page.WaitForFunctionAsync(
                "() => window.SignalingClient?.socket?.readyState === WebSocket.OPEN",
                null,
                new PageWaitForFunctionOptions { Timeout = 15_000 });
        }
        catch (TimeoutException exception)
        {
            throw new InvalidOperationException(
                "Could not connect to the P2P service. Check your internet connection and try again.",
                exception);
        }
    }

    /// <summary>
    /// Wraps the page helper's dotNetHelper.invokeMethodAsync so each OnChatMessageReceived call
    /// also pushes peerId, a guessed senderName, content and a UTC timestamp onto a window queue,
    /// then forwards the call unchanged. If the helper is not ready yet, a 500 ms interval retries
    /// until the wrap succeeds and then clears itself. The sender name is taken from the selected
    /// entry, else one whose text says Connected, else the first entry, else 'Receiver', so it need
    /// not be the real sender. The queue and flags live on window and are lost if the page reloads.
    /// </summary>
    private static async Task InstallNativeChatBridgeAsync(IPage page, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        await page.EvaluateAsync(
            """
() => {
    window.__jaldeVioDesktopSenderChatQueue = window.__jaldeVioDesktopSenderChatQueue || [];

    const resolvePeerName = () => {
        const items = Array.from(document.querySelectorAll('.peer-item'));
        const selected = items.find(item => item.classList.contains('is-selected'));
        const connected = items.find(item => /Connected/i.test(item.textContent || ''));
        const item = selected || connected || items[0];
        const name = item?.querySelector('.fw-semibold')?.textContent?.trim()
            || (item?.textContent || '').replace(/Connected/ig, '').replace(/Selected/ig, '').trim();
        return name || 'Receiver';
    };

    const install = () => {
        const helper = window.WebRTCHelper;
        if (!helper?.dotNetHelper?.invokeMethodAsync || helper.dotNetHelper.__desktopSenderChatWrapped) {
            return !!helper?.dotNetHelper?.__desktopSenderChatWrapped;
        }

        const original = helper.dotNetHelper.invokeMethodAsync.bind(helper.dotNetHelper);
        helper.dotNetHelper.invokeMethodAsync = function(methodName, ...args) {
            if (methodName === 'OnChatMessageReceived') {
                try {
                    window.__jaldeVioDesktopSenderChatQueue.push({
                        peerId: args[0] || '',
                        senderName: resolvePeerName(),
                        content: args[1] || '',
                        receivedAtUtc: new Date().toISOString()
                    });
                } catch {}
            }

            return original(methodName, ...args);
        };
        helper.dotNetHelper.__desktopSenderChatWrapped = true;
        return true;
    };

    if (!window.__jaldeVioDesktopSenderChatInstallTimer) {
        window.__jaldeVioDesktopSenderChatInstallTimer = window.setInterval(() => {
            if (install()) {
                window.clearInterval(window.__jaldeVioDesktopSenderChatInstallTimer);
                window.__jaldeVioDesktopSenderChatInstallTimer = null;
            }
        }, 500);
    }

    install();
    return true;
}
""");
    }

    /// <summary>
    /// Starts a fire-and-forget loop; the returned task is not awaited, so the loop runs until its
    /// token is cancelled.
    /// </summary>
    private void StartChatPolling(IPage page)
    {
        StopChatPolling();
        _chatPollCts = new CancellationTokenSource();
        _ = PollChatMessagesAsync(page, _chatPollCts.Token);
    }

    private void StopChatPolling()
    {
        // Cancelling before disposing makes the loop's pending delay throw
        // OperationCanceledException, which ends the loop.
        _chatPollCts?.Cancel();
        _chatPollCts?.Dispose();
        _chatPollCts = null;
    }

    /// <summary>
    /// splice(0) empties the page's queue and returns the removed items in one step, so each
    /// captured message is raised once. Messages with blank content are dropped, and Playwright or
    /// JSON errors skip only that round.
    /// </summary>
    private async Task PollChatMessagesAsync(IPage page, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (!page.IsClosed)
                {
                    var queueJson = await page.EvaluateAsync<string>(
                        "() => JSON.stringify((window.__jaldeVioDesktopSenderChatQueue || []).splice(0))");
                    var messages = JsonSerializer.Deserialize<List<SenderChatMessage>>(queueJson, JsonOptions) ?? [];
                    foreach (var message in messages.Where(message => !string.IsNullOrWhiteSpace(message.Content)))
                    {
                        ChatMessageReceived?.Invoke(message);
                    }
                }
            }
            catch (PlaywrightException)
            {
                // Ignore transient browser lifecycle errors; the next poll can retry.
            }
            catch (JsonException)
            {
                // Ignore malformed transient data while the page is being replaced.
            }

            try
            {
                // Sets the 750 ms polling interval; cancellation during the wait ends the loop.
                await Task.Delay(750, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

        /// <summary>
        /// Calls RefreshRecipientsAsync about once a second until a non-empty list appears or 45
        /// seconds of wall-clock time pass; each try re-checks the page and raises
        /// RecipientsChanged, and the 1-second delay comes on top of each refresh's own time.
        /// </summary>
        private async Task<IReadOnlyList<SenderRecipient>> WaitForAnyRecipientAsync(
            IPage page,
            CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(45);
        IReadOnlyList<SenderRecipient> recipients = [];

        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
                recipients = await RefreshRecipientsAsync(cancellationToken);

            if (recipients.Count > 0)
            {
                return recipients;
            }

            StatusMessage?.Invoke("Waiting for an online receiver.");
            await Task.Delay(1000, cancellationToken);
        }

        throw new InvalidOperationException("No receiver is online. Start a receiver first.");
    }

        /// <summary>
        /// Picks a receiver in this order: connected with the preferred name, else the first
        /// connected one, else any with the preferred name, else the first entry. For example, with
        /// A disconnected and B connected and A preferred, the first rule fails because A is not
        /// connected, and the second picks B. The caller always passes a non-empty list, so the
        /// last fallback has an item.
        /// </summary>
        private async Task<string> SelectRecipientAsync(
            IPage page,
            IReadOnlyList<SenderRecipient> recipients,
            string? preferredRecipientName,
            CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

            var selected = recipients.FirstOrDefault(recipient =>
                !string.IsNullOrWhiteSpace(preferredRecipientName) &&
                recipient.IsConnected &&
                RecipientSelectionPolicy.NamesEqual(recipient.Name, preferredRecipientName));
            if (selected == null)
            {
                selected = recipients.FirstOrDefault(recipient => recipient.IsConnected)
                           ?? recipients.FirstOrDefault(recipient =>
                               !string.IsNullOrWhiteSpace(preferredRecipientName) &&
                               RecipientSelectionPolicy.NamesEqual(recipient.Name, preferredRecipientName))
                           ?? recipients[0];
            }

            // Opens the chooser modal when a button targeting it exists; otherwise the entries are
            // read where they already sit on the page.
            var openButtons = page.Locator("button[data-bs-target=\"#peerChooserModal\"]");
        if (await openButtons.CountAsync() > 0)
        {
            await openButtons.First.ClickAsync(new LocatorClickOptions { Timeout = 10_000 });
        }

        // Either selector satisfies the wait, so entries outside a modal also count; waits up to
        // 15 seconds.
        await page.WaitForSelectorAsync(".modal.show .peer-item, .peer-item", new PageWaitForSelectorOptions
        {
            State = WaitForSelectorState.Attached,
            Timeout = 15_000
        });

        // Entries inside the shown modal are preferred, and all .peer-item entries are used when
        // the modal has none.
        var peerItems = page.Locator(".modal.show .peer-item");
        if (await peerItems.CountAsync() == 0)
        {
            peerItems = page.Locator(".peer-item");
            _ = await peerItems.CountAsync();
        }

        var candidates = await ReadRecipientCandidatesAsync(peerItems);
        // Candidate indexes are positions in this same locator's match list, so Nth on that index
        // clicks the element the candidate was read from, as long as the list has not changed in
        // between.
        var exactMatch = RecipientSelectionPolicy.FindExactSelectableCandidate(candidates, selected.Name);

        if (exactMatch == null)
        {
            throw new InvalidOperationException($"No connected entry exactly matching receiver '{selected.Name}' was found. Refresh receivers and try again.");
        }

        await peerItems.Nth(exactMatch.Index).ClickAsync(new LocatorClickOptions { Timeout = 10_000 });
        await ClosePeerChooserModalAsync(page, cancellationToken);
        StatusMessage?.Invoke($"Selected receiver: {selected.Name}");
        return selected.Name;
    }

        /// <summary>
        /// Reads each entry's name from .fw-semibold, else data-recipient-name, else its whole
        /// text, else 'Receiver'. An entry is connected if data-connected is "true", it contains a
        /// .connection-status.connected or [data-connected="true"] element, or its status text says
        /// Connected or Online with no negative word. For example, "Online" counts as connected,
        /// "Not connected" matches Connected but is excluded, and "Disconnected" never matches
        /// because of the word boundary. hasConnectionState is true when any status element,
        /// data-connected attribute or state word is present.
        /// </summary>
        private static async Task<IReadOnlyList<RecipientDomCandidate>> ReadRecipientCandidatesAsync(ILocator peerItems)
        {
            var candidateJson = await peerItems.EvaluateAllAsync<string>(
                """
items => JSON.stringify(items.map((item, index) => {
    const name = item.querySelector('.fw-semibold')?.textContent?.trim()
        || item.getAttribute('data-recipient-name')?.trim()
        || item.textContent?.trim()
        || 'Receiver';
    const statusElement = item.querySelector('.connection-status');
    const legacyStatusText = Array.from(item.querySelectorAll('small, [data-status], [aria-label]'))
        .map(node => `${node.textContent || ''} ${node.getAttribute('aria-label') || ''}`.trim())
        .join(' ')
        .trim();
    const statusText = (statusElement?.textContent || legacyStatusText).trim();
    const dataConnected = item.getAttribute('data-connected');
    const hasConnectionState = !!statusElement
        || dataConnected !== null
        || /\b(?:Connected|Connecting|Available|Disconnected|Online|Offline)\b/i.test(legacyStatusText);
    const explicitlyConnected = dataConnected === 'true'
        || !!item.querySelector('.connection-status.connected, [data-connected="true"]');
    const connectedByText = /\b(?:Connected|Online)\b/i.test(statusText)
        && !/\b(?:Disconnected|Not connected|Connecting|Available|Offline)\b/i.test(statusText);

    return {
        index,
        name,
        isConnected: explicitlyConnected || connectedByText,
        isSelected: item.classList.contains('is-selected'),
        hasConnectionState
    };
}))
""");

            // A null result becomes an empty list.
            return JsonSerializer.Deserialize<List<RecipientDomCandidate>>(candidateJson, JsonOptions) ?? [];
        }

        /// <summary>
        /// Tries Bootstrap's own hide first, then forces the modal hidden and removes every
        /// backdrop plus the body's modal-open class and inline overflow and padding, so no overlay
        /// is left over the file input or send button.
        /// </summary>
        private static async Task ClosePeerChooserModalAsync(IPage page, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            await page.EvaluateAsync(
                """
() => {
    const modal = document.getElementById('peerChooserModal');
    if (modal) {
        try {
            const instance = window.bootstrap?.Modal?.getInstance?.(modal)
                || window.bootstrap?.Modal?.getOrCreateInstance?.(modal);
            instance?.hide?.();
        } catch {}

        modal.classList.remove('show');
        modal.setAttribute('aria-hidden', 'true');
        modal.removeAttribute('aria-modal');
        modal.style.display = 'none';
    }

    document.querySelectorAll('.modal-backdrop').forEach(backdrop => backdrop.remove());
    document.body.classList.remove('modal-open');
    document.body.style.removeProperty('overflow');
    document.body.style.removeProperty('padding-right');
}
""");

            // Waits up to 5 seconds for no shown modal and no backdrop; Playwright's timeout
            // exception derives from PlaywrightException, so a timeout here is swallowed too.
            await page.WaitForFunctionAsync(
                "() => !document.querySelector('.modal.show') && !document.querySelector('.modal-backdrop')",
                null,
                new PageWaitForFunctionOptions { Timeout = 5_000 });
        }
        catch (PlaywrightException)
        {
            // If the modal was already closed or Bootstrap rejects the helper call, the next
            // explicit file/send click can still proceed.
        }
    }

    /// <summary>
    /// Looks for any entry in WebRTCHelper.dataChannels whose readyState is open, for up to 45
    /// seconds; a timeout propagates to the caller.
    /// </summary>
    private static async Task WaitForOpenDataChannelAsync(IPage page, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await page.WaitForFunctionAsync(
            """
() => Object.values(window.WebRTCHelper?.dataChannels || {})
    .some(channel => channel && channel.readyState === 'open')
""",
            null,
            new PageWaitForFunctionOptions { Timeout = 45_000 });
    }

    private static async Task WaitForSendButtonAsync(IPage page, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Waits up to 60 seconds for button.queue-send-button to exist and not be disabled.
        await page.WaitForFunctionAsync(
            """
() => {
    const button = document.querySelector('button.queue-send-button');
    return !!button && !button.disabled;
}
""",
            null,
            new PageWaitForFunctionOptions { Timeout = 60_000 });
    }

        /// <summary>
        /// Polls the page every 750 ms until the deadline from CalculateSendTimeout. Completion
        /// needs at least one new ACK event per file and no ACK error; any progress row text
        /// containing "failed" or any ACK error throws with that text. Progress is the highest
        /// percent among the rows, with "completed" read as 100; with no rows it is 100 only when
        /// no file cards, no pending ACKs and no "Sending..." text remain.
        /// </summary>
        private async Task WaitForSendCompletionAsync(
            IPage page,
            IReadOnlyList<PreparedSendFile> files,
            int ackSequenceBeforeSend,
            IProgress<SenderTransferProgress>? progress,
            CancellationToken cancellationToken)
    {
        var timeout = CalculateSendTimeout(files);
        var deadline = DateTimeOffset.UtcNow.Add(timeout);
        // Starting at -1 makes the first poll always report progress.
        var lastProgress = -1;

        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Completion is the receiver's confirmed ACK, not the first data chunk.
            var stateJson = await page.EvaluateAsync<string>(
                """
args => JSON.stringify((() => {
    const body = document.body?.innerText || '';
    const helper = window.WebRTCHelper || {};
    const pending = Object.keys(helper.pendingSenderAcks || {}).length;
    const ackEvents = Array.isArray(helper.senderAckEvents)
        ? helper.senderAckEvents.filter(event => Number(event?.sequence || 0) > args.ackSequence)
        : [];
    const ackFailure = ackEvents.find(event => event?.error)?.error || '';
    const rows = Array.from(document.querySelectorAll('.selected-file-progress-row span'))
        .map(node => node.textContent?.trim() || '');
    const failure = rows.find(text => /failed/i.test(text)) || '';
    const progressValues = rows
        .map(text => {
            const match = text.match(/(\d+)%/);
            return match ? Number(match[1]) : (/completed/i.test(text) ? 100 : 0);
        })
        .filter(value => Number.isFinite(value));
    const cards = document.querySelectorAll('.selected-file-card').length;
    const isSending = body.includes('Sending...');
    const progress = progressValues.length
        ? Math.max(...progressValues)
        : (cards === 0 && pending === 0 && !isSending ? 100 : 0);
    return {
        isComplete: ackEvents.length >= args.expectedAcks && !ackFailure,
        hasFailure: !!failure || !!ackFailure,
        failureText: failure || ackFailure,
        progress,
        pendingAckCount: pending,
        selectedCardCount: cards,
        isSending
    };
})())
""",
                new
                {
                    ackSequence = ackSequenceBeforeSend,
                    expectedAcks = files.Count
                });
            var state = JsonSerializer.Deserialize<SendPageState>(stateJson, JsonOptions) ?? new SendPageState();

            if (state.HasFailure)
            {
                throw new InvalidOperationException(state.FailureText);
            }

            // Rounds and clamps the page value, for example 42.6 becomes 43 and 130 becomes 100; a
            // report goes out only when this value changes.
            var percent = Math.Clamp((int)Math.Round(state.Progress), 0, 100);
            if (percent != lastProgress)
            {
                lastProgress = percent;
                // The reported value never drops below 10, so 3 percent goes out as 10 with the
                // text "Sending... 3%"; at 100 the text says the transfer is completing while ACKs
                // are still awaited.
                progress?.Report(new SenderTransferProgress
                {
                    Progress = Math.Max(10, percent),
                    Message = percent >= 100 ? "Completing transfer." : $"Sending... {percent}%"
                });
            }

            if (state.IsComplete)
            {
                progress?.Report(new SenderTransferProgress { Progress = 100, Message = "Transfer complete." });
                return;
            }

            await Task.Delay(750, cancellationToken);
        }

        // Named in full to throw the System timeout type rather than Playwright's.
        throw new System.TimeoutException("The sender is still waiting for the receiver acknowledgement.");
    }

    /// <summary>
    /// Allows 10 minutes plus 10 minutes for each started GiB of total size, capped at 48 hours,
    /// and counts negative sizes as 0. For example, 0 bytes gives 10 minutes, 1.5 GiB rounds up to
    /// 2 and gives 30 minutes, and 300 GiB gives 3010 minutes, which is cut to 2880.
    /// </summary>
    private static TimeSpan CalculateSendTimeout(IReadOnlyList<PreparedSendFile> files)
    {
        const int minimumMinutes = 10;
        const int estimatedMinutesPerGiB = 10;
        const int maximumHours = 48;

        var totalBytes = files.Sum(file => Math.Max(0, file.Size));
        var gibibytes = Math.Ceiling(totalBytes / 1_073_741_824.0);
        var timeout = TimeSpan.FromMinutes(minimumMinutes + (gibibytes * estimatedMinutesPerGiB));
        var maximum = TimeSpan.FromHours(maximumHours);

        return timeout > maximum ? maximum : timeout;
    }

    /// <summary>
    /// Lazily yields the configured base and then the development bases, skipping blank ones,
    /// trimming trailing slashes and appending /send; duplicates compared without regard to case
    /// are yielded once.
    /// </summary>
    private IEnumerable<string> BuildSendCandidateUrls()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var baseUrl in new[] { _options.P2PFrontendUrl }.Concat(DevelopmentFrontendUrls))
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                continue;
            }

            var url = baseUrl.TrimEnd('/') + "/send";
            if (seen.Add(url))
            {
                yield return url;
            }
        }
    }

    /// <summary>
    /// Shape of the JSON state returned by the completion poll script.
    /// </summary>
    private sealed class SendPageState
    {
        public bool IsComplete { get; set; }
        public bool HasFailure { get; set; }
        public string FailureText { get; set; } = string.Empty;
        public double Progress { get; set; }
        public int PendingAckCount { get; set; }
        public int SelectedCardCount { get; set; }
        public bool IsSending { get; set; }
    }

        /// <summary>
        /// Tries the installed browser channels "msedge" and "chrome" first, moving on whenever
        /// either fails, then Playwright's bundled Chromium with no channel. If the bundled launch
        /// fails because its executable is missing, Chromium is installed and the launch is retried
        /// once; other failures propagate. A hidden launch is headless and also positions its
        /// window off-screen.
        /// </summary>
        private static async Task<IBrowser> LaunchBrowserAsync(IPlaywright playwright, bool visible)
        {
            var launchOptions = new BrowserTypeLaunchOptions
            {
                Headless = !visible,
                ChromiumSandbox = false,
                Args = visible
                    ? ["--window-size=1280,900"]
                    : ["--window-position=-32000,-32000", "--window-size=1280,900"]
            };

            foreach (var channel in new[] { "msedge", "chrome", string.Empty })
            {
                try
                {
                    return await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
                    {
                        Headless = launchOptions.Headless,
                        ChromiumSandbox = launchOptions.ChromiumSandbox,
                        Channel = string.IsNullOrWhiteSpace(channel) ? null : channel,
                        Args = launchOptions.Args
                    });
                }
                catch (PlaywrightException) when (!string.IsNullOrWhiteSpace(channel))
                {
                    continue;
                }
                catch (PlaywrightException ex) when (
                    string.IsNullOrWhiteSpace(channel) &&
                    NeedsBrowserInstall(ex))
                {
                    await InstallPlaywrightBrowserAsync();
                    return await playwright.Chromium.LaunchAsync(launchOptions);
                }
            }

            return await playwright.Chromium.LaunchAsync(launchOptions);
    }

    /// <summary>
    /// Stops the chat poll first so it does not evaluate scripts on a page that is closing, then
    /// closes the page, context and browser in that order. Errors from each close are swallowed so
    /// the later ones still run, and each field is nulled either way; Playwright itself is left
    /// alone.
    /// </summary>
    private async Task DisposeBrowserArtifactsAsync()
    {
        StopChatPolling();

        if (_page != null)
        {
            try
            {
                await _page.CloseAsync();
            }
            catch
            {
            }

            _page = null;
        }

        if (_context != null)
        {
            try
            {
                await _context.CloseAsync();
            }
            catch
            {
            }

            _context = null;
        }

        if (_browser != null)
        {
            try
            {
                await _browser.CloseAsync();
            }
            catch
            {
            }

            _browser = null;
        }
    }

    /// <summary>
    /// Detects a missing browser only by the text of the exception message.
    /// </summary>
    private static bool NeedsBrowserInstall(PlaywrightException ex)
    {
        return ex.Message.Contains("Executable doesn't exist", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("browser has not been found", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats a navigation replaced by another or an aborted request as interrupted, again by
    /// message text alone.
    /// </summary>
    private static bool IsInterruptedNavigation(PlaywrightException ex)
    {
        return ex.Message.Contains("is interrupted by another navigation", StringComparison.OrdinalIgnoreCase) ||
               ex.Message.Contains("net::ERR_ABORTED", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only failures of the two named page scripts or of URLs containing /send are reported.
    /// </summary>
    private static bool ShouldSurfaceRequestUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        return url.Contains("webrtc.js", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("signaling-client.js", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/send", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failures with no text and aborted requests are not reported.
    /// </summary>
    private static bool ShouldSurfaceRequestFailure(string? failure)
    {
        if (string.IsNullOrWhiteSpace(failure))
        {
            return false;
        }

        return !failure.Contains("net::ERR_ABORTED", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empty messages and those containing either of the two listed phrases are kept out of the
    /// status stream.
    /// </summary>
    private static bool ShouldSurfaceBrowserMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return !message.Contains("Download the React DevTools", StringComparison.OrdinalIgnoreCase) &&
               !message.Contains("Permissions policy violation", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDesktopSenderRecipient(string? name)
    {
        // Entries with a blank name are kept in the receiver list.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var normalized = name.Trim();
        // Matches names that equal either device name, or end in "· " or "- " followed by one,
        // ignoring case and outer spaces. For example, "Office PC · JALDEVIO Sender" is
        // excluded.
        return normalized.EndsWith($"· {DesktopSenderDeviceName}", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith($"- {DesktopSenderDeviceName}", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith($"· {LegacyDesktopSenderDeviceName}", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith($"- {LegacyDesktopSenderDeviceName}", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, DesktopSenderDeviceName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, LegacyDesktopSenderDeviceName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs Playwright's command-line entry point to install Chromium on a thread-pool thread, and
    /// turns a non-zero exit code into an InvalidOperationException.
    /// </summary>
    private static async Task InstallPlaywrightBrowserAsync()
    {
        var exitCode = await Task.Run(() => Program.Main(["install", "chromium"]));
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Playwright browser install failed with exit code {exitCode}.");
        }
    }

    /// <summary>
    /// Does the same as StopAsync; the stored session and settings are kept, so a later public call
    /// can still build a new page.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
