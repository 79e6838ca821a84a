using Avalonia;
using Avalonia.Headless;
using ZendeLia.Sender.App;
using ZendeLia.Sender.App.ViewModels;
using ZendeLia.Sender.Core.Models;
using ZendeLia.Sender.Core.Services;
using ZendeLia.Sender.Tests;

[assembly: AvaloniaTestApplication(typeof(TestSetup))]
[assembly: AssemblyFixture(typeof(StubServer))]
// The app folder follows XDG_DATA_HOME, which is process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZendeLia.Sender.Tests;

public static class TestSetup
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Points the app folder (under XDG_DATA_HOME) at a new, empty folder.
    /// </summary>
    public static string UseNewAppFolder()
    {
        var root = Directory.CreateTempSubdirectory("sender-data-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        return Path.Combine(root, "ZendeLia.Sender");
    }

    /// <summary>
    /// The same services, joined the same way, as App.OnFrameworkInitializationCompleted.
    /// </summary>
    public static MainWindowViewModel CreateViewModel(ApiOptions options)
    {
        var paths = new AppPaths();
        var authService = new AuthenticationService(
            new HttpClient(), options, new ProtectedTokenStore(paths), new ProtectedCredentialStore(paths));
        return new MainWindowViewModel(
            new JsonSettingsStore(paths), authService, new DesktopSenderService(options), new FilePreparationService(paths));
    }

    /// <summary>
    /// Awaits on the UI thread, so posted work runs while the condition is checked.
    /// </summary>
    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition was not met in time.");
            }

            await Task.Delay(25);
        }
    }
}
