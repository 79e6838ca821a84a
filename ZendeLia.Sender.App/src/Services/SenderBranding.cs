/*
 * Builds the avares resource address of the packaged app icon, picking the dark or the normal .ico
 * file.
 */
namespace ZendeLia.Sender.App.Services;

/// <summary>
/// The packaged branding images.
/// </summary>
public static class SenderBranding
{
    public static class Icon
    {
        public static Uri GetUri(bool useDarkIcon) =>
            new($"avares://ZendeLia.Sender.App/Assets/{(useDarkIcon ? "jaldevio-dark.ico" : "jaldevio.ico")}");
    }
}
