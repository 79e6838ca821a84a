using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ZendeLia.Sender.Core.Models;
using ZendeLia.Sender.Core.Services;

namespace ZendeLia.Sender.Tests;

/// <summary>
/// Test helper: runs the stub server from stubs/StubServer on a free loopback port, with the
/// account alice and the receivers "Office PC" and "Laptop", each with a folder of its own.
/// </summary>
public sealed class StubServer : IAsyncLifetime
{
    public const string Username = "alice";
    public const string Password = "secret";
    public static readonly string[] ReceiverNames = ["Office PC", "Laptop"];

    private readonly List<string> _output = [];
    private Process? _process;

    public string ReceiversRoot { get; } = Directory.CreateTempSubdirectory("sender-receivers-").FullName;
    public ApiOptions Options { get; }

    /// <summary>
    /// The port is chosen here, so the stub's address is known before it starts.
    /// </summary>
    public StubServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var baseUrl = $"http://127.0.0.1:{port}";
        Options = new ApiOptions { ApiBaseUrl = baseUrl + "/api/", P2PFrontendUrl = baseUrl };
    }

    public string FolderOf(string receiverName) => Path.Combine(ReceiversRoot, receiverName);

    /// <summary>
    /// Signs alice in at this stub, with the session and login stores in the given app folder.
    /// </summary>
    public Task<AuthSession> LoginAsync(AppPaths paths) =>
        new AuthenticationService(new HttpClient(), Options, new ProtectedTokenStore(paths), new ProtectedCredentialStore(paths))
            .LoginAsync(Username, Password);

    public async ValueTask InitializeAsync()
    {
        var baseUrl = Options.P2PFrontendUrl;

        // The stub is built beside the tests: stubs/StubServer/bin/<configuration>/<framework>/.
        var framework = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var root = framework.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            ArgumentList =
            {
                Path.Combine(root, "stubs", "StubServer", "bin", framework.Parent.Name, framework.Name, "StubServer.dll"),
                "--user", Username, "--password", Password, "--email", "alice@example.test",
                "--urls", baseUrl
            }
        };
        foreach (var name in ReceiverNames)
        {
            start.ArgumentList.Add("--receiver");
            start.ArgumentList.Add($"{name}={FolderOf(name)}");
        }

        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_output)
            {
                _output.Add(e.Data ?? string.Empty);
            }
        };
        _process.BeginOutputReadLine();

        using var client = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await client.GetAsync(Options.ApiBaseUrl + "auth/me");
                return;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                await Task.Delay(200);
            }
        }
    }

    /// <summary>
    /// A line on the stub's standard input: "Name: text" is that receiver's chat.
    /// </summary>
    public async Task SendLineAsync(string line)
    {
        await _process!.StandardInput.WriteLineAsync(line);
        await _process.StandardInput.FlushAsync();
    }

    public async Task<string> WaitForOutputAsync(string text, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            lock (_output)
            {
                var line = _output.FirstOrDefault(line => line.Contains(text, StringComparison.Ordinal));
                if (line is not null)
                {
                    return line;
                }
            }

            await Task.Delay(100);
        }

        throw new TimeoutException($"The stub server printed no line with \"{text}\".");
    }

    public ValueTask DisposeAsync()
    {
        _process?.Kill(entireProcessTree: true);
        _process?.Dispose();
        return ValueTask.CompletedTask;
    }
}
