/*
 * Runs the sender service against the stub server in a real browser session, checking the
 * recipient list, file and folder sends, a receiver that cannot save, chat in both directions, and
 * recovery after a failed start. StartedSender is shared by every test in SenderServiceTests, so
 * they all use one running service, one app folder and one chat log. The stub is the assembly-wide
 * fixture, so the receiver folders and the stub's output accumulate across tests. The last two
 * tests build their own services so that failing starts leave the shared one untouched.
 */
using Microsoft.Playwright;
using ZendeLia.Sender.Core.Models;
using ZendeLia.Sender.Core.Services;

namespace ZendeLia.Sender.Tests;

/// <summary>
/// Test helper: one DesktopSenderService started, in Debian's Chromium, with the session that the
/// stub's login issued. The app itself stops at the license check; these tests begin behind it.
/// </summary>
public sealed class StartedSender(StubServer stub) : IAsyncLifetime
{
    public DesktopSenderService Service { get; } = new(stub.Options);
    public AppPaths Paths { get; private set; } = null!;
    public List<SenderChatMessage> ChatMessages { get; } = [];

    public async ValueTask InitializeAsync()
    {
        // The folder must change before AppPaths is built, so that the paths and the login's
        // stores land in the new folder.
        TestSetup.UseNewAppFolder();
        Paths = new AppPaths();
        var session = await stub.LoginAsync(Paths);
        // The handler is attached before StartAsync so that no chat arriving during start-up is
        // lost. Tests read ChatMessages under the same lock.
        Service.ChatMessageReceived += message =>
        {
            lock (ChatMessages)
            {
                ChatMessages.Add(message);
            }
        };
        await Service.StartAsync(session, new SenderAppSettings());
    }

    public ValueTask DisposeAsync() => Service.DisposeAsync();
}

public sealed class SenderServiceTests(StubServer stub, StartedSender sender) : IClassFixture<StartedSender>
{
    [Fact]
    public async Task Both_receivers_of_the_account_are_listed_and_connected()
    {
        var recipients = await sender.Service.RefreshRecipientsAsync();

        // Both sides are sorted, so the order the service lists receivers in does not matter.
        Assert.Equal(StubServer.ReceiverNames.Order(), recipients.Select(r => r.Name).Order());
        Assert.All(recipients, recipient => Assert.True(recipient.IsConnected));
    }

    [Fact]
    public async Task Two_files_and_a_folder_reach_the_chosen_receiver_intact()
    {
        var source = Directory.CreateTempSubdirectory("sender-send-").FullName;
        var first = Path.Combine(source, "first.bin");
        var second = Path.Combine(source, "second.txt");
        // Each byte is i*7 cut to its low 8 bits: i=37 gives 259, stored as 3. The 3 MB file is
        // far larger than the text files.
        await File.WriteAllBytesAsync(first, Enumerable.Range(0, 3_000_000).Select(i => (byte)(i * 7)).ToArray());
        await File.WriteAllTextAsync(second, "second file");
        var folder = Directory.CreateDirectory(Path.Combine(source, "Album")).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "photo.txt"), "photo");
        // The prepared list keeps the input order, so index 2 is the folder.
        var prepared = new FilePreparationService(sender.Paths).Prepare([first, second, folder]);
        var reports = new List<SenderTransferProgress>();

        await sender.Service.SendFilesAsync(prepared, "Laptop", new InlineProgress(reports.Add));

        var received = stub.FolderOf("Laptop");
        Assert.Equal(await File.ReadAllBytesAsync(first), await File.ReadAllBytesAsync(Path.Combine(received, "first.bin")));
        Assert.Equal("second file", await File.ReadAllTextAsync(Path.Combine(received, "second.txt")));
        // The folder arrives as one file named by its DisplayName and is compared with the bytes
        // at the prepared entry's Path.
        Assert.Equal(await File.ReadAllBytesAsync(prepared[2].Path), await File.ReadAllBytesAsync(Path.Combine(received, prepared[2].DisplayName)));
        // The last report must be the completion, which holds only because InlineProgress keeps
        // reports in order.
        Assert.Equal((100d, "Transfer complete."), (reports[^1].Progress, reports[^1].Message));
        Assert.Contains(reports, report => report.Message == "Receiver selected: Laptop");
    }

    [Fact]
    public async Task A_receiver_that_cannot_save_fails_the_send_with_the_page_failure()
    {
        var folder = stub.FolderOf("Office PC");
        if (Directory.Exists(folder))
        {
            // A folder left by an earlier test would stop the file from being written at this
            // path.
            Directory.Delete(folder, recursive: true);
        }

        // A file where the receiver's folder should be: the receiver can't save into it.
        await File.WriteAllTextAsync(folder, "not a folder");
        try
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory("sender-fail-").FullName, "lost.txt");
            await File.WriteAllTextAsync(file, "lost");
            var prepared = new FilePreparationService(sender.Paths).Prepare([file]);

            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => sender.Service.SendFilesAsync(prepared, "Office PC"));

            Assert.Contains("failed", error.Message);
            Assert.Contains("could not save lost.txt", error.Message);
        }
        finally
        {
            // Removing the blocking file frees the path for later sends to Office PC.
            File.Delete(folder);
        }
    }

    [Fact]
    public async Task Chat_goes_to_a_receiver_and_a_receiver_chat_comes_back()
    {
        // The stub's line holds the text without the surrounding spaces.
        await sender.Service.SendChatMessageAsync("Laptop", "  hello receiver  ");
        var line = await stub.WaitForOutputAsync("hello receiver");
        Assert.Equal("Laptop got a chat from JALDEVIO Sender: hello receiver", line);

        await stub.SendLineAsync("Laptop: hello sender");
        await TestSetup.WaitUntilAsync(() =>
        {
            lock (sender.ChatMessages)
            {
                return sender.ChatMessages.Any(message => message.Content == "hello sender");
            }
        });
        // Laptop, the second name in ReceiverNames, is expected as peer receiver-2.
        Assert.Equal("receiver-2", sender.ChatMessages.Single(message => message.Content == "hello sender").PeerId);
    }

    [Fact]
    public async Task A_token_the_service_did_not_issue_cannot_connect()
    {
        // A service of its own, so the failed start does not touch the shared one.
        await using var service = new DesktopSenderService(stub.Options);
        var session = new AuthSession { Token = "not-issued", Username = StubServer.Username };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.StartAsync(session, new SenderAppSettings()));

        Assert.Equal("Could not connect to the P2P service. Check your internet connection and try again.", error.Message);

        // Signed in again, the next start connects.
        await service.StartAsync(await stub.LoginAsync(sender.Paths), new SenderAppSettings());
        Assert.True(service.IsRunning);
    }

    [Fact]
    public async Task A_send_page_that_could_not_be_reached_is_opened_again_on_the_next_start()
    {
        // Not yet initialized, so nothing listens at its address and the first start fails in the
        // browser.
        var later = new StubServer();
        await using var service = new DesktopSenderService(later.Options);
        await Assert.ThrowsAsync<PlaywrightException>(
            () => service.StartAsync(new AuthSession { Token = "none", Username = StubServer.Username }, new SenderAppSettings()));

        // This stub is not a fixture, so the test starts it here and kills it in the finally
        // block.
        await later.InitializeAsync();
        try
        {
            await service.StartAsync(await later.LoginAsync(sender.Paths), new SenderAppSettings());

            Assert.Equal(2, (await service.RefreshRecipientsAsync()).Count);
        }
        finally
        {
            await later.DisposeAsync();
        }
    }

    /// <summary>
    /// Reports at once; Progress&lt;T&gt; would post to the thread pool and could reorder reports.
    /// </summary>
    private sealed class InlineProgress(Action<SenderTransferProgress> report) : IProgress<SenderTransferProgress>
    {
        /// <summary>
        /// Runs the callback on the reporting thread, with no queue in between.
        /// </summary>
        public void Report(SenderTransferProgress value) => report(value);
    }
}
