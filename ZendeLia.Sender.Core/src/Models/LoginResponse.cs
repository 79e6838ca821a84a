/*
 * Login reply holding only the token, which defaults to an empty string.
 */
namespace ZendeLia.Sender.Core.Models;

public sealed class LoginResponse
{
    public string Token { get; set; } = string.Empty;
}
