/*
 * Reads and writes SenderAppSettings as indented JSON at the settings path; loading with no file
 * present writes the defaults first, so the file exists afterward.
 */
using System.Text.Json;
using ZendeLia.Sender.Core.Models;
using System;

namespace ZendeLia.Sender.Core.Services;

public sealed class JsonSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AppPaths _paths;
    public JsonSettingsStore(AppPaths paths) { _paths = paths; }

    public async Task<SenderAppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.SettingsFilePath))
        {
            var defaultSettings = new SenderAppSettings();
            await SaveAsync(defaultSettings, cancellationToken);
            return defaultSettings;
        }

        await using var stream = File.OpenRead(_paths.SettingsFilePath);
        // A file holding the JSON literal null yields fresh defaults; properties absent from the
        // file keep their initializer values, and malformed JSON throws to the caller.
        return await JsonSerializer.DeserializeAsync<SenderAppSettings>(
            stream, JsonOptions, cancellationToken) ?? new SenderAppSettings();
    }

    public async Task SaveAsync(SenderAppSettings settings, CancellationToken cancellationToken = default)
    {
        // The folder is created before writing, and File.Create truncates any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(_paths.SettingsFilePath)!);
        await using var stream = File.Create(_paths.SettingsFilePath);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
    }
}
