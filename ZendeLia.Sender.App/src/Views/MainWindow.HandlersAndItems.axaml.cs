/*
 * Event handlers and row templates for the main window. Picked files and dropped items both go
 * through AddPathsAsync, which keeps only items that have a local filesystem path and passes them
 * to the MainWindowViewModel with sendImmediately set. The three Build methods create list-row
 * controls in code for receivers, transfers and chat messages. Each control binds by property name
 * to whatever object becomes its DataContext, so the compiler does not catch a renamed view-model
 * property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZendeLia.Sender.App.ViewModels;
using System.Runtime.Versioning;

namespace ZendeLia.Sender.App.Views;

public partial class MainWindow : Window
{
    private async void ExitApp_Click(object? sender, RoutedEventArgs e)
    {
        // Exit goes through the App's ExitAsync rather than closing the window, and nothing
        // happens when the current application is not an App.
        if (Application.Current is App app)
        {
            await app.ExitAsync();
        }
    }

    /// <summary>
    /// Opens the picker of this window, so the dialog is owned by it, and queues the chosen files.
    /// </summary>
    private async void ChooseFiles_Click(object? sender, RoutedEventArgs e)
    {
        // A cancelled dialog returns no files, so the count check in AddPathsAsync forwards
        // nothing.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose files",
            AllowMultiple = true
        });
        await AddPathsAsync(files);
    }

    private void Files_DragOver(object? sender, DragEventArgs e)
    {
        // Copy is the only effect offered, and only when the drag carries files; any other drag
        // gets the no-drop effect.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    /// <summary>
    /// Dropped files and folders alike are handed on; the view model zips folders when it sends.
    /// </summary>
    private async void Files_Drop(object? sender, DragEventArgs e)
    {
        // TryGetFiles can return null when the drop holds no files, and the empty collection keeps
        // null out of AddPathsAsync.
        await AddPathsAsync(e.DataTransfer.TryGetFiles() ?? []);
    }

    /// <summary>
    /// The view model checks sign-in, the license and the automatic-sending setting itself.
    /// </summary>
    private async Task AddPathsAsync(IEnumerable<IStorageItem> items)
    {
        // TryGetLocalPath returns null for items with no local path, and OfType<string> drops
        // those nulls, so one such item in a drop of three leaves two paths.
        var paths = items
            .Select(item => item.TryGetLocalPath())
            .OfType<string>()
            .ToList();
        // Nothing is forwarded when no item had a local path or when the DataContext is not a
        // MainWindowViewModel.
        if (paths.Count > 0 && DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.AddPathsAsync(paths, sendImmediately: true);
        }
    }

    private static Control BuildReceiverItem()
    {
        // The name takes the star column and is cut with an ellipsis when it is too long, while
        // the status keeps its full width in the Auto column on the right.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(2, 0, 2, 0)
        };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#1F2B38"),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var status = new TextBlock
        {
            Foreground = Brush.Parse("#687587"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 1);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        grid.Children.Add(status);

        return grid;
    }

    private static Control BuildTransferItem()
    {
        // Row 0 holds the name and recipient on the left and the status and percent on the right,
        // and row 1 holds the progress bar.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 7
        };

        var details = new StackPanel { Spacing = 2 };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#263342"),
            TextWrapping = TextWrapping.Wrap
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        details.Children.Add(name);

        var recipient = new TextBlock { TextWrapping = TextWrapping.Wrap };
        recipient.Bind(TextBlock.TextProperty, new Binding("RecipientText"));
        recipient.Classes.Add("caption");
        details.Children.Add(recipient);

        grid.Children.Add(details);

        var state = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(state, 1);

        var status = new TextBlock
        {
            Foreground = Brush.Parse("#687587"),
            FontSize = 12,
            TextAlignment = TextAlignment.Right
        };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        state.Children.Add(status);

        var percent = new TextBlock
        {
            Foreground = Brush.Parse("#687587"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        // Progress is shown on a 0 to 100 scale, and the format rounds to a whole number, so 42.6
        // shows as "43%".
        percent.Bind(TextBlock.TextProperty, new Binding("Progress") { StringFormat = "{0:0}%" });
        state.Children.Add(percent);

        grid.Children.Add(state);

        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 4
        };
        // Row 1 with a span of two columns runs the bar under both the text and the state column.
        Grid.SetRow(progress, 1);
        Grid.SetColumnSpan(progress, 2);
        // The same Progress value drives both the percent text and the bar, so both stay in step.
        progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        grid.Children.Add(progress);

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Brush.Parse("#E3E8EE"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9),
            Margin = new Thickness(0, 0, 0, 5),
            Child = grid
        };
    }

    /// <summary>
    /// Shows SenderLabel rather than Author in the header, so the user's own messages read "You"
    /// with the time on the right.
    /// </summary>
    private static Control BuildChatMessageItem()
    {
        var panel = new StackPanel { Spacing = 4 };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };

        var sender = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse("#263342")
        };
        sender.Bind(TextBlock.TextProperty, new Binding("SenderLabel"));
        header.Children.Add(sender);

        var timestamp = new TextBlock();
        Grid.SetColumn(timestamp, 1);
        timestamp.Bind(TextBlock.TextProperty, new Binding("TimestampText"));
        timestamp.Classes.Add("caption");
        header.Children.Add(timestamp);

        panel.Children.Add(header);

        var content = new TextBlock
        {
            Foreground = Brush.Parse("#263342"),
            TextWrapping = TextWrapping.Wrap
        };
        content.Bind(TextBlock.TextProperty, new Binding("Content"));
        panel.Children.Add(content);

        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Brush.Parse("#E3E8EE"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(11),
            Margin = new Thickness(0, 0, 0, 8),
            Child = panel
        };
    }
}
