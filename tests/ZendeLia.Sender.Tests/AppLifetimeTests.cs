/*
 * Runs the real App under a desktop lifetime, as Program does. The first test checks that closing
 * only hides the window, that SingleInstanceBridge reaches the running instance to show the window
 * or queue files, and that ExitAsync ends the lifetime. The second test checks that paths given at
 * start are queued a single time.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using ZendeLia.Sender.App;
using ZendeLia.Sender.App.ViewModels;

namespace ZendeLia.Sender.Tests;

public sealed class AppLifetimeTests(StubServer stub)
{
    [AvaloniaFact]
    public async Task Closing_hides_the_window_a_second_launch_shows_it_or_queues_its_files_and_Exit_shuts_down()
    {
        var appFolder = TestSetup.UseNewAppFolder();
        Directory.CreateDirectory(appFolder);
        // The App is created here without options, so the test hands it the StubServer addresses
        // through this file.
        await File.WriteAllTextAsync(
            Path.Combine(appFolder, "api.json"),
            $$"""{ "apiBaseUrl": "{{stub.Options.ApiBaseUrl}}", "p2pFrontendUrl": "{{stub.Options.P2PFrontendUrl}}" }""");
        var file = Path.Combine(Directory.CreateTempSubdirectory("sender-launch-").FullName, "report.txt");
        await File.WriteAllTextAsync(file, "report");

        // The headless session's application has no lifetime and takes none once set up, so a new
        // App is joined to a desktop lifetime, as Program does.
        var app = new App.App();
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = [] };
        var exited = false;
        lifetime.Exit += (_, _) => exited = true;
        app.ApplicationLifetime = lifetime;
        app.OnFrameworkInitializationCompleted();
        var window = lifetime.MainWindow!;
        var viewModel = (MainWindowViewModel)window.DataContext!;
        window.Show();
        // The signed-out prompt shows that start-up finished before the window is closed.
        await TestSetup.WaitUntilAsync(() => viewModel.StatusText == "Sign in once, then drag files here.");

        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Close();
        // Close is cancelled: Closed never fires and the window is only hidden.
        Assert.False(closed);
        Assert.False(window.IsVisible);

        // The call is synchronous, so it runs on a pool thread while the UI thread stays free to
        // handle the request. With no paths it only brings the window back.
        Assert.True(await Task.Run(() => SingleInstanceBridge.TrySendToExistingInstance([])));
        await TestSetup.WaitUntilAsync(() => window.IsVisible);

        // The api.json beside settings.json pointed the app at the stub.
        viewModel.Username = StubServer.Username;
        viewModel.Password = StubServer.Password;
        await viewModel.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Signed in as alice", viewModel.SignedInAs);

        // With a path, the running instance queues that file.
        Assert.True(await Task.Run(() => SingleInstanceBridge.TrySendToExistingInstance([file])));
        await TestSetup.WaitUntilAsync(() => viewModel.QueuedFiles.Any(item => item.Path == file));

        await app.ExitAsync();
        Assert.True(exited);
    }

    [AvaloniaFact]
    public async Task Files_passed_at_start_are_queued_once_however_often_the_window_is_shown()
    {
        TestSetup.UseNewAppFolder();
        var file = Path.Combine(Directory.CreateTempSubdirectory("sender-start-").FullName, "start.txt");
        await File.WriteAllTextAsync(file, "start");
        var app = new App.App();
        var lifetime = new ClassicDesktopStyleApplicationLifetime { Args = [file] };
        app.ApplicationLifetime = lifetime;
        app.OnFrameworkInitializationCompleted();
        var window = lifetime.MainWindow!;
        var viewModel = (MainWindowViewModel)window.DataContext!;
        try
        {
            window.Show();
            // The start-up path is queued, while the window stays hidden even though Show was
            // called.
            await TestSetup.WaitUntilAsync(() => viewModel.QueuedFiles.Count == 1);
            Assert.False(window.IsVisible);

            // The user clears the queue, then opens the window from the tray.
            viewModel.ClearQueueCommand.Execute(null);
            app.ShowMainWindow();
            // The one-second pause leaves time for any second queuing of the start-up path. The
            // empty queue then shows the path was taken only once.
            await Task.Delay(1000);

            Assert.True(window.IsVisible);
            Assert.Empty(viewModel.QueuedFiles);
        }
        finally
        {
            await app.ExitAsync();
        }
    }
}
