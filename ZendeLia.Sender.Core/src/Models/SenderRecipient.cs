/*
 * A recipient known by name, with mutable connection and selection flags.
 */
namespace ZendeLia.Sender.Core.Models;

public sealed class SenderRecipient
{
    public string Name { get; set; } = string.Empty;
    public bool IsConnected { get; set; }
    public bool IsSelected { get; set; }
}
