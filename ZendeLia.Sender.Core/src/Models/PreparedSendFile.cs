/*
 * A file ready to send, with its display name and byte size; disposing deletes it from disk only
 * when it is marked temporary.
 */
namespace ZendeLia.Sender.Core.Models;

public sealed class PreparedSendFile : IDisposable
{
    public required string Path { get; init; }
    public required string DisplayName { get; init; }
    public long Size { get; init; }
    public bool IsTemporary { get; init; }

    public void Dispose()
    {
        // Files the user picked are never deleted here; only generated archives are.
        if (!IsTemporary)
        {
            return;
        }
        try
        {
            if (File.Exists(Path))
            {
                File.Delete(Path);
            }
        }
        catch
        {
            // Ignore cleanup failures. The background cleanup will try again later.
        }
    }
}
