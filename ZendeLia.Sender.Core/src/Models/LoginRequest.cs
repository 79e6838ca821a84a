/*
 * Login request body; both fields default to empty strings, never null.
 */
namespace ZendeLia.Sender.Core.Models;

public sealed class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
