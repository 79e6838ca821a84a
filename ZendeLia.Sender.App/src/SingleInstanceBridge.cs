/*
 * Hands command-line arguments from a newly launched process to an already running one over a
 * local named pipe. The sender serializes the arguments as JSON and keeps retrying the connection
 * for up to three seconds. The running instance calls Start, which runs a background loop that
 * serves one client at a time, reads the whole payload and passes the arguments to the handler.
 * DisposeAsync cancels that loop and waits for it before disposing the token source.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace ZendeLia.Sender.App;

internal sealed class SingleInstanceBridge : IAsyncDisposable
{
    public const string MutexName = @"Local\ZendeLia.Sender.SingleInstance";
    private const string PipeName = "ZendeLia.Sender.SingleInstance";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly CancellationTokenSource cancellation = new();
    private Func<IReadOnlyList<string>, Task>? handler;
    private Task? listenerTask;

    public static bool TrySendToExistingInstance(IReadOnlyList<string> arguments)
    {
        var payload = JsonSerializer.Serialize(new SingleInstanceMessage
        {
            Arguments = arguments.ToArray()
        }, JsonOptions);
        // Each attempt waits up to 500 ms to connect, then sleeps 150 ms. The server recreates its
        // pipe after every client, so a busy listener gets another chance.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(3);

        while (DateTimeOffset.UtcNow < deadline)
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".",
                    PipeName,
                    PipeDirection.Out);
                client.Connect(500);
                // Disposing the writer and client closes the pipe, which ends the server's
                // ReadToEndAsync; end of stream marks the end of the message.
                using var writer = new StreamWriter(client) { AutoFlush = true };
                writer.Write(payload);
                return true;
            }
            catch (TimeoutException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied returns false at once instead of retrying.
                return false;
            }

            Thread.Sleep(150);
        }

        return false;
    }

    public void Start(Func<IReadOnlyList<string>, Task> requestHandler)
    {
        handler = requestHandler;
        // A second Start only replaces the handler; the listener loop is never started twice.
        listenerTask ??= Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellation.Token);

                using var reader = new StreamReader(server);
                var payload = await reader.ReadToEndAsync(cancellation.Token);
                var message = JsonSerializer.Deserialize<SingleInstanceMessage>(payload, JsonOptions);
                // A payload of JSON null gives a null message, which falls back to an empty
                // argument list.
                var arguments = message?.Arguments ?? [];

                if (handler is not null)
                {
                    // Awaiting here means the next client cannot connect until the handler
                    // finishes.
                    await handler(arguments);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Keep the listener alive. Individual client failures should not take
                // down later handoffs.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        cancellation.Cancel();
        if (listenerTask is not null)
        {
            try
            {
                // Waiting first keeps the token source from being disposed while the loop still
                // uses it.
                await listenerTask;
            }
            catch
            {
            }
        }

        cancellation.Dispose();
    }

    private sealed class SingleInstanceMessage
    {
        public string[] Arguments { get; set; } = [];
    }
}
