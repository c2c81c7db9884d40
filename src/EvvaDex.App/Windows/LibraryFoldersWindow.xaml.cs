/*
 * Lets the user manage catalogue library folders: add a folder chosen in a dialog, or rescan or
 * forget the selected one. Each action runs its scanner or store work on a background task and
 * then reloads the list from the store. A single busy flag, set through SetBusy, blocks re-entry
 * and disables the controls until the work finishes or fails. A successful action sets
 * CatalogueChanged and ResultMessage, and add and rescan then reselect the affected folder by
 * path.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;
using EvvaDex.Core.Storage;
using Microsoft.Win32;

namespace EvvaDex.App;

public partial class LibraryFoldersWindow : Window
{
    private readonly IEvvaDexStore _store;
    private readonly FileSystemMediaCatalogueScanner _scanner;
    /// <summary>
    /// True while an add, rescan or forget is running; each handler checks it first, so a second
    /// click cannot start overlapping work.
    /// </summary>
    private bool _isBusy;

    public LibraryFoldersWindow(IEvvaDexStore store, FileSystemMediaCatalogueScanner scanner)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        InitializeComponent();
        DataContext = this;
        // The folder list is first filled when the window loads, not in the constructor.
        Loaded += (_, _) => RefreshFolders();
    }

    public ObservableCollection<LibraryFolderRow> Folders { get; } = new();
    /// <summary>
    /// Set only after a successful add, rescan or forget; a failed action leaves both this and
    /// ResultMessage unchanged.
    /// </summary>
    public bool CatalogueChanged { get; private set; }
    public string? ResultMessage { get; private set; }

    private void RefreshFolders(string? selectedPath = null)
    {
        Folders.Clear();
        foreach (var folder in _store.LoadLibraryFolderInfo())
            Folders.Add(new LibraryFolderRow(folder));

        EmptyFoldersPanel.Visibility = Folders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FolderList.Visibility = Folders.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Rows are rebuilt on every refresh, so the selection is restored by matching the path
        // case-insensitively; a null path or no match leaves nothing selected.
        FolderList.SelectedItem = selectedPath is null
            ? null
            : Folders.FirstOrDefault(item => string.Equals(item.FolderPath, selectedPath, StringComparison.OrdinalIgnoreCase));
        UpdateButtonState();
    }

    private void FolderList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateButtonState();
    }

    private async void AddFolderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
            return;

        var folderDialog = new OpenFolderDialog
        {
            Title = "Choose a folder containing your media",
            Multiselect = false
        };

        if (folderDialog.ShowDialog(this) != true)
            return;

        SetBusy(true);
        FolderStatusText.Text = $"Reading {folderDialog.FolderName} without changing any files…";
        try
        {
            // Scanning and saving run one after the other off the UI thread; if either throws, the
            // catch shows the error and no success state is set.
            var items = await Task.Run(() => _scanner.Scan(folderDialog.FolderName));
            await Task.Run(() => _store.SaveScan(folderDialog.FolderName, items));

            // Only audio items count as music; for example, a scan of 12 items with 3 audio tracks
            // reports 12 supported items, including 3 music tracks.
            var musicCount = items.Count(item => item.Kind == MediaKind.Audio);
            CatalogueChanged = true;
            ResultMessage = musicCount == 0
                ? $"Saved {folderDialog.FolderName}, but found no music tracks for Jukebox Mode. Media files were not changed."
                : $"Added {folderDialog.FolderName}: {items.Count:N0} supported item(s), including {musicCount:N0} music track(s) for Jukebox Mode. Media files were not changed.";
            FolderStatusText.Text = ResultMessage;
            RefreshFolders(folderDialog.FolderName);
        }
        catch (Exception exception)
        {
            FolderStatusText.Text = $"That folder could not be added: {exception.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void UpdateButtonState()
    {
        var hasSelection = FolderList.SelectedItem is LibraryFolderRow;
        RescanSelectedButton.IsEnabled = hasSelection && !_isBusy;
        ForgetSelectedButton.IsEnabled = hasSelection && !_isBusy;
    }

    private async void RescanSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (FolderList.SelectedItem is not LibraryFolderRow selected || _isBusy)
            return;

        SetBusy(true);
        FolderStatusText.Text = $"Reading {selected.FolderPath} without changing any files…";
        try
        {
            // A folder that no longer exists is not scanned; an empty item list is saved for it
            // instead, and the message reports it as disconnected.
            var isConnected = Directory.Exists(selected.FolderPath);
            var items = isConnected
                ? await Task.Run(() => _scanner.Scan(selected.FolderPath))
                : Array.Empty<MediaItem>();
            await Task.Run(() => _store.SaveScan(selected.FolderPath, items));

            CatalogueChanged = true;
            ResultMessage = isConnected
                ? $"Rescanned {selected.FolderPath}: {items.Count:N0} available item(s). Media files were not changed."
                : $"{selected.FolderPath} is disconnected. Its catalogue items are retained and marked missing.";
            FolderStatusText.Text = ResultMessage;
            RefreshFolders(selected.FolderPath);
        }
        catch (Exception exception)
        {
            FolderStatusText.Text = $"That folder could not be rescanned: {exception.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void ForgetSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (FolderList.SelectedItem is not LibraryFolderRow selected || _isBusy)
            return;

        var answer = MessageBox.Show(
            this,
            $"EvvaDex will forget this folder and remove {selected.ItemCount:N0} item(s) from its catalogue:\n\n{selected.FolderPath}\n\nNo music, video or CDG files will be changed or deleted.",
            "Forget this media folder?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        // The dialog defaults to No, so anything other than an explicit Yes leaves the store
        // untouched.
        if (answer != MessageBoxResult.Yes)
        {
            FolderStatusText.Text = "Nothing was changed.";
            return;
        }

        SetBusy(true);
        try
        {
            var removedCount = await Task.Run(() => _store.ForgetLibraryFolder(selected.FolderPath));
            CatalogueChanged = true;
            ResultMessage = $"Forgot {selected.FolderPath} and removed {removedCount:N0} catalogue item(s). Media files were untouched.";
            FolderStatusText.Text = ResultMessage;
            // No path is passed, so nothing is selected after the list reloads.
            RefreshFolders();
        }
        catch (Exception exception)
        {
            FolderStatusText.Text = $"That folder could not be forgotten: {exception.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Disables adding, closing and the list itself while busy, then recomputes the rescan and
    /// forget buttons, which need both a selection and an idle window.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;
        AddFolderButton.IsEnabled = !isBusy;
        FolderList.IsEnabled = !isBusy;
        CloseButton.IsEnabled = !isBusy;
        UpdateButtonState();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// Turns a LibraryFolderInfo into display text; connection state is read from the file system once,
/// when the row is built, and stays the same until the list is reloaded.
/// </summary>
public sealed class LibraryFolderRow
{
    public LibraryFolderRow(LibraryFolderInfo folder)
    {
        FolderPath = folder.Path;
        ItemCount = folder.ItemCount;
        IsConnected = Directory.Exists(folder.Path);
        ConnectionText = IsConnected ? "CONNECTED" : "DISCONNECTED";
        // The missing count is shown only when it is nonzero; for example, 10 saved, 8 available
        // and 2 missing adds the third segment.
        SummaryText = folder.MissingItemCount == 0
            ? $"{folder.ItemCount:N0} saved  •  {folder.AvailableItemCount:N0} available"
            : $"{folder.ItemCount:N0} saved  •  {folder.AvailableItemCount:N0} available  •  {folder.MissingItemCount:N0} missing";
        LastScannedText = $"Last scanned {folder.LastScannedAt.ToLocalTime():g}";
    }

    public string FolderPath { get; }
    public int ItemCount { get; }
    public bool IsConnected { get; }
    public string ConnectionText { get; }
    public string SummaryText { get; }
    public string LastScannedText { get; }
}
