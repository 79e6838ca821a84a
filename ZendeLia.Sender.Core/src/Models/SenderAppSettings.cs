/*
 * User preferences persisted as JSON; only AutoSendDroppedFiles starts on, while the other flags
 * start off and the recipient name starts null.
 */
namespace ZendeLia.Sender.Core.Models;

public sealed class SenderAppSettings
{
    public bool AutoSendDroppedFiles { get; set; } = true;
    public bool HideWindowAfterSend { get; set; }
    public bool ShowBrowserWindow { get; set; }
    public bool ShowWindowForExternalSend { get; set; }
    public string? PreferredRecipientName { get; set; }
}
