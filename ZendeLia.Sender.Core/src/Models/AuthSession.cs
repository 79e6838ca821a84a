/*
 * Signed-in session state; only LicenseStatus stays writable after creation, starting as Unknown
 * until set.
 */
namespace ZendeLia.Sender.Core.Models;

public sealed class AuthSession
{
    public required string Token { get; init; }
    public required string Username { get; init; }
    public string? Email { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public string LicenseStatus { get; set; } = "Unknown";
}
