/*
 * Persists the signed-in AuthSession, token included, as Data Protection-encrypted JSON in the
 * session file, sharing the key directory with the credential store but using its own purpose
 * string. LoadAsync returns null for a missing, unreadable or undecryptable file and otherwise
 * returns the session as stored, without checking ExpiresAtUtc.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using ZendeLia.Sender.Core.Models;

namespace ZendeLia.Sender.Core.Services;

public sealed class ProtectedTokenStore
{
    private readonly AppPaths _paths;
    private readonly IDataProtector _protector;

    public ProtectedTokenStore(AppPaths paths)
    {
        _paths = paths;
        var provider = DataProtectionProvider.Create(new DirectoryInfo(_paths.KeysDirectory));
        _protector = provider.CreateProtector("JaldeVio.P2PSender.Session.v1");
    }

    public async Task SaveAsync(AuthSession session, CancellationToken cancellationToken = default)
    {
        // Every property is serialized, so the current LicenseStatus is saved along with the
        // token.
        var json = JsonSerializer.Serialize(session);
        var protectedJson = _protector.Protect(json);
        await File.WriteAllTextAsync(_paths.SessionFilePath, protectedJson, Encoding.UTF8, cancellationToken);
    }

    public async Task<AuthSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.SessionFilePath))
        {
            return null;
        }

        try
        {
            var protectedJson = await File.ReadAllTextAsync(_paths.SessionFilePath, cancellationToken);
            var json = _protector.Unprotect(protectedJson);
            return JsonSerializer.Deserialize<AuthSession>(json);
        }
        catch
        {
            return null;
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Clearing deletes the file synchronously and returns a completed task; a missing file is
        // not an error.
        if (File.Exists(_paths.SessionFilePath))
        {
            File.Delete(_paths.SessionFilePath);
        }
        return Task.CompletedTask;
    }
}
