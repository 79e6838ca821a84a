namespace ZendeLia.Sender.Core;

/// <summary>
/// The product's name as the user sees it, in the window title and the header.
/// </summary>
public static class AppProfile
{
    public const string DisplayName = "JALDEVIO Sender";
}
