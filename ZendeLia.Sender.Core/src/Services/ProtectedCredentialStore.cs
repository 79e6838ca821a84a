/*
 * Saves the username and password as JSON encrypted with ASP.NET Core Data Protection, using keys
 * kept in the keys directory, and reads them back or deletes the file. Loading treats a missing
 * file and any read, decryption or parse failure alike by returning null, so callers get either
 * credentials or nothing.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using ZendeLia.Sender.Core.Models;

namespace ZendeLia.Sender.Core.Services;

public sealed class ProtectedCredentialStore
{
    private readonly AppPaths _paths;
    private readonly IDataProtector _protector;

    public ProtectedCredentialStore(AppPaths paths)
    {
        _paths = paths;
        var provider = DataProtectionProvider.Create(new DirectoryInfo(_paths.KeysDirectory));
        // The purpose string isolates this payload: data protected under another purpose, such as
        // the session store's, cannot be unprotected here.
        _protector = provider.CreateProtector("JaldeVio.P2PSender.Credentials.v1");
    }

    public async Task SaveAsync(SavedCredentials credentials, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(credentials);
        var protectedJson = _protector.Protect(json);
        await File.WriteAllTextAsync(_paths.CredentialsFilePath, protectedJson, Encoding.UTF8, cancellationToken);
    }

    public async Task<SavedCredentials?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.CredentialsFilePath))
        {
            return null;
        }
        try
        {
            var protectedJson = await File.ReadAllTextAsync(_paths.CredentialsFilePath, cancellationToken);
            var json = _protector.Unprotect(protectedJson);
            return JsonSerializer.Deserialize<SavedCredentials>(json);
        }
        catch
        {
            return null;
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_paths.CredentialsFilePath))
        {
            File.Delete(_paths.CredentialsFilePath);
        }
        return Task.CompletedTask;
    }
}
