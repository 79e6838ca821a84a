/*
 * Checks the main view model's settings and queue. Four toggles are saved by one instance and read
 * back by the next over the same folder. AddPathsAsync cleans up its input. A drop on MainWindow
 * through the headless DragDrop queues a file and a folder.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using ZendeLia.Sender.App.Views;

namespace ZendeLia.Sender.Tests;

public sealed class PreferencesAndQueueTests(StubServer stub)
{
    [AvaloniaFact]
    public async Task The_four_settings_are_saved_and_loaded_at_the_next_start()
    {
        TestSetup.UseNewAppFolder();
        var first = TestSetup.CreateViewModel(stub.Options);
        await first.InitializeAsync([]);
        // One toggle at a time, as a user clicks them; each change is saved in the background.
        foreach (var toggle in new Action[]
                 {
                     () => first.AutoSendDroppedFiles = false,
                     () => first.HideWindowAfterSend = true,
                     () => first.ShowBrowserWindow = true,
                     () => first.ShowWindowForExternalSend = true
                 })
        {
            toggle();
            // The pause gives each background save time to finish before the next toggle and
            // before the next view model reads the settings.
            await Task.Delay(150);
        }

        var next = TestSetup.CreateViewModel(stub.Options);
        await next.InitializeAsync([]);

        Assert.False(next.AutoSendDroppedFiles);
        Assert.True(next.HideWindowAfterSend);
        Assert.True(next.ShowBrowserWindow);
        Assert.True(next.ShowWindowForExternalSend);
    }

    [AvaloniaFact]
    public async Task The_queue_takes_files_and_folders_once_and_skips_missing_paths()
    {
        TestSetup.UseNewAppFolder();
        var source = Directory.CreateTempSubdirectory("sender-queue-").FullName;
        var file = Path.Combine(source, "notes.txt");
        await File.WriteAllTextAsync(file, "hello");
        var folder = Directory.CreateDirectory(Path.Combine(source, "Photos")).FullName;
        var viewModel = TestSetup.CreateViewModel(stub.Options);

        // Trace: the file, the folder padded with spaces and quotes, the file again and a missing
        // path give two rows. The duplicate and the missing path are dropped, and the folder row
        // is named Photos.zip.
        await viewModel.AddPathsAsync([file, $" \"{folder}\" ", file, Path.Combine(source, "missing.txt")], sendImmediately: true);

        Assert.Equal(["notes.txt", "Photos.zip"], viewModel.QueuedFiles.Select(item => item.Name));
        // Five is the byte length of "hello".
        Assert.Equal(5, viewModel.QueuedFiles[0].Size);
        Assert.True(viewModel.QueuedFiles[1].IsDirectory);
        // The count label has no period; the status line does.
        Assert.Equal("2 files queued", viewModel.QueueCountText);
        Assert.Equal("2 files queued.", viewModel.StatusText);

        viewModel.ClearQueueCommand.Execute(null);
        Assert.Empty(viewModel.QueuedFiles);
        Assert.Equal("Queue cleared.", viewModel.StatusText);
    }

    [AvaloniaFact]
    public async Task Files_and_folders_dropped_on_the_send_page_are_queued()
    {
        TestSetup.UseNewAppFolder();
        var source = Directory.CreateTempSubdirectory("sender-drop-").FullName;
        var file = Path.Combine(source, "dropped.txt");
        await File.WriteAllTextAsync(file, "dropped");
        var folder = Directory.CreateDirectory(Path.Combine(source, "Scans")).FullName;
        var viewModel = TestSetup.CreateViewModel(stub.Options);
        await viewModel.InitializeAsync([]);
        viewModel.Username = StubServer.Username;
        viewModel.Password = StubServer.Password;
        await viewModel.SignInCommand.ExecuteAsync(null);
        var window = new MainWindow { DataContext = viewModel };
        window.Show();

        var data = new DataTransfer();
        // The drag data holds storage items taken from the window's StorageProvider, one file and
        // one folder.
        data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(file)))!));
        data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFolderFromPathAsync(new Uri(folder)))!));
        var point = new Point(window.Bounds.Width / 2, 450);
        // Enter, over and drop are raised in the order a real drag delivers them.
        window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(point, RawDragEventType.DragOver, data, DragDropEffects.Copy);
        window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy);
        // The test polls for two rows rather than asserting right after the drop.
        await TestSetup.WaitUntilAsync(() => viewModel.QueuedFiles.Count == 2);

        Assert.Equal(["dropped.txt", "Scans.zip"], viewModel.QueuedFiles.Select(item => item.Name));
        window.Close();
    }
}
