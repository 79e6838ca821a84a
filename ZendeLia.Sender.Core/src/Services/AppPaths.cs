namespace ZendeLia.Sender.Core.Services;

/// <summary>
/// Where the app keeps its files: one folder under the user's local application data. The folders
/// that the stores and the ZIP step write into are created here.
/// </summary>
public sealed class AppPaths
{
    public AppPaths()
    {
        // Create makes GetFolderPath return the folder even when it does not exist yet; without it
        // the result is "" and every file would land in the working directory.
        var localAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);
        AppDirectory = Path.Combine(localAppData, "ZendeLia.Sender");
        TempDirectory = Path.Combine(AppDirectory, "temp");
        KeysDirectory = Path.Combine(AppDirectory, "keys");
        Directory.CreateDirectory(TempDirectory);
        Directory.CreateDirectory(KeysDirectory);
    }

    public string AppDirectory { get; }
    public string TempDirectory { get; }
    public string KeysDirectory { get; }
    public string SettingsFilePath => Path.Combine(AppDirectory, "settings.json");
    public string CredentialsFilePath => Path.Combine(AppDirectory, "credentials.dat");
    public string SessionFilePath => Path.Combine(AppDirectory, "session.dat");
}
