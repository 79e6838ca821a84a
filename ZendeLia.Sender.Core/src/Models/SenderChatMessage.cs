/*
 * A received chat message; unset fields default to empty text, the sender name Receiver, and the
 * UTC time of creation.
 */
namespace ZendeLia.Sender.Core.Models;

public sealed class SenderChatMessage
{
    public string PeerId { get; init; } = string.Empty;
    public string SenderName { get; init; } = "Receiver";
    public string Content { get; init; } = string.Empty;
    public DateTimeOffset ReceivedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
