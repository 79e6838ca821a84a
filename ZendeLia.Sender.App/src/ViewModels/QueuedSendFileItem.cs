using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeLia.Sender.App.ViewModels;

/// <summary>
/// One queued file or folder. The receiver text, status and progress change while the row is
/// shown, so they notify.
/// </summary>
public sealed partial class QueuedSendFileItem : ViewModelBase
{
    public required string Path { get; init; }
    public required string Name { get; init; }
    public long Size { get; init; }
    public bool IsDirectory { get; init; }

    [ObservableProperty]
    private string recipientText = string.Empty;

    [ObservableProperty]
    private string status = "Queued";

    [ObservableProperty]
    private double progress;
}
