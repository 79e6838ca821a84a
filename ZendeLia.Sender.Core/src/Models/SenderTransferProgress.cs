/*
 * Immutable snapshot of a transfer's progress value and status message.
 */
namespace ZendeLia.Sender.Core.Models;

public sealed class SenderTransferProgress
{
    public double Progress { get; init; }
    public string Message { get; init; } = string.Empty;
}
