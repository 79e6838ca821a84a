namespace ZendeLia.Sender.App.ViewModels;

/// <summary>
/// One receiver row. ApplyRecipients builds a new list on every refresh, so the values never
/// change while the row is shown.
/// </summary>
public sealed class RecipientItem
{
    public required string Name { get; init; }
    public bool IsConnected { get; init; }
    public bool IsSelected { get; init; }
    public string StatusText => IsConnected ? "Connected" : "Not connected";
}
