using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZendeLia.Sender.Core.Models;

namespace ZendeLia.Sender.Core.Services;

/// <summary>
/// Signs in against the account API, keeps the session and the login in their protected stores,
/// and re-reads the P2P license status whenever a session is validated.
/// </summary>
public sealed class AuthenticationService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly ApiOptions _options;
    private readonly ProtectedTokenStore _tokenStore;
    private readonly ProtectedCredentialStore _credentialStore;

    public AuthenticationService(
        HttpClient httpClient,
        ApiOptions options,
        ProtectedTokenStore tokenStore,
        ProtectedCredentialStore credentialStore)
    {
        _httpClient = httpClient;
        _options = options;
        _tokenStore = tokenStore;
        _credentialStore = credentialStore;
    }

    public async Task<AuthSession> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        var request = new LoginRequest { Username = username.Trim(), Password = password };
        using var response = await _httpClient.PostAsJsonAsync(BuildUrl("auth/login"), request, JsonOptions, cancellationToken);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("Wrong username or password.");
        }

        EnsureSuccess(response);
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(JsonOptions, cancellationToken);
        if (string.IsNullOrWhiteSpace(login?.Token))
        {
            throw new InvalidOperationException("The account service returned no session.");
        }

        var account = await ReadAccountAsync(login.Token, cancellationToken)
            ?? throw new InvalidOperationException("The account service rejected the new session.");
        var session = new AuthSession
        {
            Token = login.Token,
            Username = string.IsNullOrWhiteSpace(account.Username) ? request.Username : account.Username,
            Email = account.Email,
            ExpiresAtUtc = account.ExpiresAtUtc,
            LicenseStatus = account.P2PLicenseStatus ?? "Unknown"
        };

        await _tokenStore.SaveAsync(session, cancellationToken);
        await _credentialStore.SaveAsync(new SavedCredentials { Username = request.Username, Password = password }, cancellationToken);
        return session;
    }

    /// <summary>
    /// Null when no login is stored.
    /// </summary>
    public async Task<AuthSession?> LoginWithStoredCredentialsAsync(CancellationToken cancellationToken = default)
    {
        var credentials = await _credentialStore.LoadAsync(cancellationToken);
        return credentials is null
            ? null
            : await LoginAsync(credentials.Username, credentials.Password, cancellationToken);
    }

    public Task<AuthSession?> LoadStoredSessionAsync(CancellationToken cancellationToken = default) =>
        _tokenStore.LoadAsync(cancellationToken);

    public Task<SavedCredentials?> LoadStoredCredentialsAsync(CancellationToken cancellationToken = default) =>
        _credentialStore.LoadAsync(cancellationToken);

    /// <summary>
    /// False for an expired or rejected token. Otherwise the license status is refreshed from the
    /// server, so the license check runs again before every send.
    /// </summary>
    public async Task<bool> ValidateSessionAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        if (session.ExpiresAtUtc is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
        {
            return false;
        }

        var account = await ReadAccountAsync(session.Token, cancellationToken);
        if (account is null)
        {
            return false;
        }

        session.LicenseStatus = account.P2PLicenseStatus ?? "Unknown";
        return true;
    }

    /// <summary>
    /// The stored session and login are cleared even when the server cannot be told, or the next
    /// start would sign in again.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var session = await _tokenStore.LoadAsync(cancellationToken);
        if (session is not null)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl("auth/logout"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
                using var _ = await _httpClient.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException)
            {
                // Offline sign-out still forgets the session locally.
            }
        }

        await _tokenStore.ClearAsync(cancellationToken);
        await _credentialStore.ClearAsync(cancellationToken);
    }

    /// <summary>
    /// Null when the server rejects the token.
    /// </summary>
    private async Task<AccountResponse?> ReadAccountAsync(string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildUrl("auth/me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return null;
        }

        EnsureSuccess(response);
        return await response.Content.ReadFromJsonAsync<AccountResponse>(JsonOptions, cancellationToken);
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"The account service answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
    }

    /// <summary>
    /// The trailing slash is trimmed first, as in ApiOptions.SendUrl, so a base URL with or
    /// without it gives the same address.
    /// </summary>
    private string BuildUrl(string relativePath) => _options.ApiBaseUrl.TrimEnd('/') + "/" + relativePath;

    private sealed class AccountResponse
    {
        public string? Username { get; set; }
        public string? Email { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }
        public string? P2PLicenseStatus { get; set; }
    }
}
