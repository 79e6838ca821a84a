// Stand-in for the account API and the P2P web app, which can't be had here. One local server:
// - the account API under /api/auth (login, account read, logout) for the one account named on the
//   command line; its P2P license is always "Missing", whatever is asked;
// - the web app's /send page (send.html) with its signaling WebSocket at /signaling;
// - the receivers of that account, each saving what it gets into its own folder. Bytes travel from
//   the page to a receiver over HTTP (/relay), and the answer is the receiver's acknowledgement.
// A chat that a receiver gets is printed; a line "Name: text" on standard input is sent as that
// receiver's chat to the sender pages connected to it.
//
// Usage: StubServer --user NAME --password PASSWORD [--email EMAIL]
//                   [--receiver "Name=folder"]... [--urls http://127.0.0.1:5180]
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

const string LicenseStatus = "Missing";
var tokenLifetime = TimeSpan.FromHours(12);

string? username = null, password = null, email = null;
var receivers = new List<Receiver>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--user": username = args[i + 1]; break;
        case "--password": password = args[i + 1]; break;
        case "--email": email = args[i + 1]; break;
        case "--receiver":
            var parts = args[i + 1].Split('=', 2);
            if (parts.Length == 2 && parts[0].Trim().Length > 0)
            {
                receivers.Add(new Receiver($"receiver-{receivers.Count + 1}", parts[0].Trim(), Path.GetFullPath(parts[1])));
            }
            break;
    }
}

if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
{
    Console.Error.WriteLine("Usage: StubServer --user NAME --password PASSWORD [--email EMAIL] [--receiver \"Name=folder\"]... [--urls http://127.0.0.1:5180]");
    return 1;
}

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5180");
}

var app = builder.Build();
app.UseWebSockets();

var tokens = new ConcurrentDictionary<string, DateTimeOffset>();
var connections = new ConcurrentDictionary<SenderConnection, byte>();

bool IsValid(string? token) =>
    !string.IsNullOrEmpty(token) && tokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;

string? BearerToken(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
}

app.MapPost("/api/auth/login", (LoginBody body) =>
{
    var name = body.Username?.Trim();
    var knownName = string.Equals(name, username, StringComparison.OrdinalIgnoreCase) ||
                    (email is not null && string.Equals(name, email, StringComparison.OrdinalIgnoreCase));
    if (!knownName || body.Password != password)
    {
        return Results.Json(new { message = "Wrong username or password." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
    tokens[token] = DateTimeOffset.UtcNow.Add(tokenLifetime);
    return Results.Json(new { token });
});

app.MapGet("/api/auth/me", (HttpRequest request) =>
{
    var token = BearerToken(request);
    return IsValid(token)
        ? Results.Json(new { username, email, expiresAtUtc = tokens[token!], p2pLicenseStatus = LicenseStatus })
        : Results.Unauthorized();
});

app.MapPost("/api/auth/logout", (HttpRequest request) =>
{
    tokens.TryRemove(BearerToken(request) ?? string.Empty, out _);
    return Results.NoContent();
});

app.MapGet("/send", () => Results.File(Path.Combine(AppContext.BaseDirectory, "send.html"), "text/html; charset=utf-8"));

app.Map("/signaling", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    // A token this server did not issue is refused before the upgrade, so the page's socket never
    // opens.
    if (!IsValid(context.Request.Query["token"]))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var connection = new SenderConnection(socket, context.Request.Query["device"].ToString());
    connections[connection] = 0;
    try
    {
        await connection.SendAsync(new { type = "peers", peers = receivers.Select(r => new { id = r.Id, name = r.Name }) });
        while (await connection.ReceiveAsync() is { } message)
        {
            var type = message.GetProperty("type").GetString();
            var receiver = receivers.FirstOrDefault(r => r.Id == message.GetProperty("peerId").GetString());
            if (receiver is null)
            {
                continue;
            }

            if (type == "connect")
            {
                connection.OpenPeers[receiver.Id] = 0;
                await connection.SendAsync(new { type = "channel-open", peerId = receiver.Id });
            }
            else if (type == "chat" && connection.OpenPeers.ContainsKey(receiver.Id))
            {
                Console.WriteLine($"{receiver.Name} got a chat from {connection.DeviceName}: {message.GetProperty("text").GetString()}");
            }
        }
    }
    catch (WebSocketException)
    {
        // The page went away.
    }
    finally
    {
        connections.TryRemove(connection, out _);
    }
});

// The receiver answers only after the file is saved; a failed save is answered with the reason.
app.MapPost("/relay/{peerId}", async (HttpContext context, string peerId, string name) =>
{
    if (!IsValid(BearerToken(context.Request)))
    {
        return Results.Unauthorized();
    }

    var receiver = receivers.FirstOrDefault(r => r.Id == peerId);
    if (receiver is null)
    {
        return Results.NotFound();
    }

    var fileName = Path.GetFileName(name);
    try
    {
        Directory.CreateDirectory(receiver.Folder);
        await using (var file = File.Create(Path.Combine(receiver.Folder, fileName)))
        {
            await context.Request.Body.CopyToAsync(file);
        }

        Console.WriteLine($"{receiver.Name} saved {fileName} in {receiver.Folder}");
        return Results.Ok();
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
        await context.Request.Body.CopyToAsync(Stream.Null);
        Console.WriteLine($"{receiver.Name} could not save {fileName}: {exception.Message}");
        return Results.Text($"{receiver.Name} could not save {fileName}: {exception.Message}", statusCode: StatusCodes.Status500InternalServerError);
    }
});

_ = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } line)
    {
        var parts = line.Split(':', 2);
        var receiver = receivers.FirstOrDefault(r => string.Equals(r.Name, parts[0].Trim(), StringComparison.OrdinalIgnoreCase));
        if (parts.Length < 2 || receiver is null)
        {
            Console.WriteLine($"Type \"Name: text\" with one of: {string.Join(", ", receivers.Select(r => r.Name))}");
            continue;
        }

        var targets = connections.Keys.Where(c => c.OpenPeers.ContainsKey(receiver.Id)).ToList();
        foreach (var target in targets)
        {
            await target.SendAsync(new { type = "chat", peerId = receiver.Id, text = parts[1].Trim() });
        }

        Console.WriteLine($"{receiver.Name} sent a chat to {targets.Count} sender page(s).");
    }
});

Console.WriteLine($"Account {username}; receivers: {string.Join(", ", receivers.Select(r => $"{r.Name} ({r.Folder})"))}");
await app.RunAsync();
return 0;

internal sealed record Receiver(string Id, string Name, string Folder);

internal sealed record LoginBody(string? Username, string? Password);

internal sealed class SenderConnection(WebSocket socket, string deviceName)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public string DeviceName { get; } = string.IsNullOrWhiteSpace(deviceName) ? "Sender" : deviceName;
    public ConcurrentDictionary<string, byte> OpenPeers { get; } = new();

    public async Task SendAsync(object message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Null once the page closes the socket.
    /// </summary>
    public async Task<JsonElement?> ReceiveAsync()
    {
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                using var document = JsonDocument.Parse(text.ToArray());
                return document.RootElement.Clone();
            }
        }
    }
}
