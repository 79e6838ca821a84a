/*
 * Username and password pair; both must be set when an instance is created.
 */
namespace ZendeLia.Sender.Core.Models;

public sealed class SavedCredentials
{
    public required string Username { get; init; }
    public required string Password { get; init; }
}
