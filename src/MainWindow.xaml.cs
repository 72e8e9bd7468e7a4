/*
 * Runs the main window of a duplicate photo and video finder. A user picks a folder and scans it
 * in the background with live progress, then pages through duplicate groups twenty at a time while
 * previews load lazily, and finally moves, deletes or restores the extra copies. `busy` and
 * SetBusy decide which controls are enabled. `scan` and `pageLoad` hold the current cancellation
 * sources, so late progress reports and preview loads can tell they have been superseded. `groups`
 * keeps each match with its chosen keeper for all pages, and `issues` holds skipped-item messages
 * from the latest scan or move.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Microsoft.Win32;
using static System.Windows.MessageBoxButton;
using static System.Windows.MessageBoxImage;
using Path = System.IO.Path;

namespace DupeHarbor;

public partial class MainWindow
{
    /// <summary>
    /// Groups shown per page; for example, 45 groups give (45 + 19) / 20 = 3 pages, and the third
    /// page shows groups 41 to 45.
    /// </summary>
    const int PageSize = 20;
    /// <summary>
    /// Captured from the first file list ever linked and reused for every later list, so resized
    /// columns keep their width across pages.
    /// </summary>
    double[]? fileColumnWidths;
    /// <summary>
    /// Reentrancy guard, because setting widths on other columns raises their PropertyChanged
    /// handlers, which would call SyncFileColumn again.
    /// </summary>
    bool syncingFileColumns;
    int pageIndex;
    /// <summary>
    /// Source for the preview loop of the page now shown; each ShowPage cancels the previous one.
    /// </summary>
    System.Threading.CancellationTokenSource? pageLoad;
    /// <summary>
    /// Non-null only while StartScan runs; progress callbacks compare it with their own source to
    /// drop reports from a finished or replaced scan.
    /// </summary>
    System.Threading.CancellationTokenSource? scan;
    bool busy;
    GroupRow[] groups = [];
    string[] issues = [];

    public MainWindow()
    {
        InitializeComponent();
        // While busy, the close is refused, and a running scan is asked to stop; the user closes
        // again once work has ended.
        Closing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true;
            scan?.Cancel();
        };
    }

    private void ShowAbout(object sender, RoutedEventArgs e)
    {
        // Shown with three components, for example 1.4.2; a missing version leaves just "Version
        // ".
        var version = typeof(MainWindow).Assembly.GetName().Version;
        var website = new Uri("https://dupeharbor.example/");
        var link = new Hyperlink(new Run(website.Host)) { NavigateUri = website };
        var dialog = new Window
        {
            Title = "About DupeHarbor", Owner = this, Icon = Icon,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false
        };
        // Opens the link through the shell and reports a Win32Exception, such as no registered
        // handler, in a box owned by the dialog; Handled stops any further navigation attempt.
        link.RequestNavigate += (_, args) =>
        {
            try { Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Win32Exception error) { MessageBox.Show(dialog, error.Message, "Could not open website"); }
            args.Handled = true;
        };
        var stack = new StackPanel { Margin = new Thickness(24), MinWidth = 280 };
        stack.Children.Add(new TextBlock { Text = "DupeHarbor", FontSize = 24, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = "Version " + version?.ToString(3), Margin = new Thickness(0, 4, 0, 12) });
        stack.Children.Add(new TextBlock(link));
        // Both IsCancel and IsDefault are set, so Esc and Enter each close the dialog.
        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        close.Click += (_, _) => dialog.Close();
        stack.Children.Add(close);
        dialog.Content = stack;
        dialog.ShowDialog();
    }

    private void ChooseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose a folder to scan" };
        // Cancelling the picker leaves the current folder and results untouched.
        if (dialog.ShowDialog(this) != true) return;
        FolderPath.Text = dialog.FolderName;
        // Old results belong to the previous folder, so they are cleared; SetBusy(false) then
        // recomputes button states for the new path.
        ClearResults();
        Status.Text = "Ready to scan this folder and its subfolders.";
        SetBusy(false);
    }

    private void ScanFilterChanged(object sender, RoutedEventArgs e) => UpdateScanButton();

    /// <summary>
    /// A scan needs an idle window, a folder and at least one media type checked.
    /// </summary>
    void UpdateScanButton() => ScanButton.IsEnabled = !busy && FolderPath.Text.Length > 0 &&
        (IncludePhotos.IsChecked == true || IncludeVideos.IsChecked == true);

    private async void StartScan(object sender, RoutedEventArgs e)
    {
        // Runs before the new source is stored, so the ShowPage it triggers sees no scan in
        // progress.
        ClearResults();
        using var cancellation = new System.Threading.CancellationTokenSource();
        scan = cancellation;
        SetBusy(true);
        Status.Text = "Finding photos and videos…";
        ScanPanel.Visibility = Visibility.Visible;
        ScanBar.IsIndeterminate = true;
        ScanBar.Value = 0;
        ScanPath.Text = "";
        LiveMatches.ItemsSource = null;
        var root = FolderPath.Text;
        try
        {
            var includePhotos = IncludePhotos.IsChecked == true;
            var includeVideos = IncludeVideos.IsChecked == true;
            // Progress created on the UI thread posts updates back to it; the check drops updates
            // that arrive after cancellation or after this scan has ended.
            var activity = new Progress<ScanActivity>(update =>
            {
                if (ReferenceEquals(scan, cancellation) && !cancellation.IsCancellationRequested) ShowScanActivity(update);
            });
            // Both calls run on the thread pool so the window stays responsive; checkbox states
            // were read above because WPF controls cannot be touched from that thread.
            var result = await Task.Run(() => { MoveJournal.CheckPath(root); return MediaScanner.Scan(root, null, cancellation.Token, activity, includePhotos, includeVideos); });
            issues = result.Errors;
            groups = result.Groups.Select((group, index) => new GroupRow(group, index + 1)).ToArray();
            ShowPage(0);
            // Each group keeps one file, so a group of three plus a group of two gives 2 + 1 = 3
            // extra copies.
            var extra = result.Groups.Sum(group => group.Files.Length - 1);
            Status.Text = $"{result.Unique:N0} files without a match · {result.Groups.Length:N0} duplicate groups · {extra:N0} extra copies";
        }
        catch (OperationCanceledException) { Status.Text = "Scan canceled."; }
        catch (Exception error) { Status.Text = error.Message; }
        finally
        {
            // `scan` is cleared before SetBusy so the Cancel button ends disabled; SetBusy also
            // appends any skipped count to whichever status was set above.
            scan = null; ScanPanel.Visibility = Visibility.Collapsed;
            SetBusy(false);
        }
    }

    void ShowScanActivity(ScanActivity update)
    {
        // Total stays null during discovery, which shows an indeterminate bar and a found count;
        // once it is known, the bar becomes determinate.
        ScanBar.IsIndeterminate = update.Total is null;
        ScanPath.Text = update.Path;
        if (update.Total is int total)
        {
            // Math.Max keeps the maximum at least 1 when there are zero candidates.
            ScanBar.Maximum = Math.Max(1, total);
            ScanBar.Value = update.Checked;
            Status.Text = $"Comparing {update.Checked:N0} of {total:N0} candidates · {update.Groups:N0} duplicate groups found";
            // Reversed so the newest match is listed first; each line uses the first file's name
            // and folder.
            LiveMatches.ItemsSource = Enumerable.Reverse(update.Recent)
                .Select(group => $"{group.Files[0].Name} · {group.Files.Length:N0} copies · {group.Files[0].Folder}").ToArray();
            return;
        }
        Status.Text = $"Finding photos and videos… {update.Found:N0} files found";
    }

    private void CancelScan(object sender, RoutedEventArgs e)
    {
        // Cancellation is only requested; StartScan's finally resets the panel once the scan
        // unwinds.
        scan?.Cancel(); CancelButton.IsEnabled = false;
    }

    private void PreviousPage(object sender, RoutedEventArgs e) => ShowPage(pageIndex - 1);
    private void NextPage(object sender, RoutedEventArgs e) => ShowPage(pageIndex + 1);

    private async void ShowPage(int index)
    {
        // Stops the previous page's preview loop before rows are replaced. Previous and Next are
        // enabled only when the neighbouring page exists.
        pageLoad?.Cancel();
        pageIndex = index;
        Results.ItemsSource = null;
        UpdatePager();
        // With no groups, as after ClearResults, only the empty list and reset pager remain.
        if (groups.Length == 0) return;
        using var load = new System.Threading.CancellationTokenSource();
        try
        {
            pageLoad = load;
            var rows = new List<PageRow>();
            foreach (var group in groups.Skip(index * PageSize).Take(PageSize))
            {
                // Placeholder stays disabled until a preview decodes.
                var preview = new Button { Content = "Loading…", Width = 126, Height = 76, IsEnabled = false };
                // The file list starts with the keeper selected, and its Tag reflects the current
                // action mode; ChangeAction updates the Tag later.
                var files = new ListView
                {
                    View = (GridView)FindResource("CopyColumns"),
                    ItemsSource = group.Match.Files,
                    Tag = DeleteMode.IsChecked == true ? "Delete" : "Move",
                    SelectedItem = group.Keeper, SelectionMode = SelectionMode.Single,
                    MaxHeight = 320, BorderThickness = new Thickness(0)
                };
                LinkFileColumns((GridView)files.View);
                VirtualizingPanel.SetVirtualizationMode(files, VirtualizationMode.Recycling);
                AutomationProperties.SetName(files, "Files in " + group.Label);
                // Selecting a file makes it the group's keeper; clearing the selection restores
                // the keeper, so each group always has one. Handled stops the event from bubbling
                // to the outer list.
                files.SelectionChanged += (_, change) =>
                {
                    if (files.SelectedItem is MediaFile selected) group.Keeper = selected;
                    else files.SelectedItem = group.Keeper;
                    change.Handled = true;
                };
                // StartsGroup is false only for the page's first row.
                rows.Add(new PageRow(group, preview, files, rows.Count > 0));
            }
            Results.ItemsSource = rows;
            Results.ScrollIntoView(rows[0]);
            foreach (var row in rows)
            {
                var preview = row.Preview;
                // Checked before and after each await: a newer ShowPage cancels `load`, and the
                // second check keeps results from being written into buttons of a page no longer
                // shown.
                if (load.IsCancellationRequested) break;
                var file = row.Group.Keeper;
                // Peeking at potentially shared, cloud-placeholder, or network files
                // shouldn’t stall switching pages (or the app’s shutdown).
                var image = await Task.Run(() => ReadPreview(file));
                if (load.IsCancellationRequested) break;
                preview.ToolTip = image.Location;
                if (image.Source is null) { preview.Content = "Preview unavailable"; preview.IsEnabled = false; }
                else
                {
                    preview.Content = new Image { Source = image.Source, Stretch = System.Windows.Media.Stretch.Uniform };
                    preview.IsEnabled = true;
                    // The handler captures this row's file and path, so enlarging reloads that
                    // exact file at full size.
                    preview.Click += (_, _) => EnlargePreview(file, image.Location);
                }
            }
        }
        finally
        {
            // Clears `pageLoad` only if it is still this load, because a newer ShowPage may
            // already have replaced it.
            if (ReferenceEquals(pageLoad, load)) pageLoad = null;
        }
    }

    /// <summary>
    /// Decodes at 126 pixels wide, the button width, off the UI thread; on a known file or decode
    /// error, the path is still returned for the tooltip.
    /// </summary>
    static (BitmapSource? Source, string Location) ReadPreview(MediaFile file)
    {
        // Videos, formats without a codec and unreadable files have no preview.
        try { return (LoadBitmap(file.Path, 126), file.Path); }
        catch (Exception error) when (MediaScanner.IsFileError(error) || error is NotSupportedException or FormatException) { return (null, file.Path); }
    }

    void EnlargePreview(MediaFile file, string location)
    {
        BitmapSource source;
        // Reloads at full size on the UI thread; file and decode errors become a message box
        // instead of a window.
        try { source = LoadBitmap(location, 0); }
        catch (Exception error) when (MediaScanner.IsFileError(error) || error is NotSupportedException or FormatException)
        {
            MessageBox.Show(this, error.Message, "Could not open preview");
            return;
        }
        var window = new Window
        {
            Owner = this, Title = file.Name, Width = 900, Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Image { Source = source, Stretch = System.Windows.Media.Stretch.Uniform }
        };
        window.ShowDialog();
    }

    static BitmapSource LoadBitmap(string path, int width)
    {
        // OnLoad decodes the whole file before the stream closes, so no handle stays open, and the
        // frozen bitmap may be used from any thread. A width of 0 keeps the full size.
        using var stream = System.IO.File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        // With only the width set, the height follows the image's aspect ratio.
        image.DecodePixelWidth = width;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    void LinkFileColumns(GridView view)
    {
        // The first call snapshots the widths defined in the view resource; every later list
        // starts from the shared array.
        fileColumnWidths ??= view.Columns.Select(column => column.Width).ToArray();
        for (var index = 0; index < view.Columns.Count; index++)
        {
            // The index is copied into a local so each handler keeps its own column index.
            var columnIndex = index; var column = view.Columns[index];
            column.Width = fileColumnWidths[index];
            ((INotifyPropertyChanged)column).PropertyChanged += (_, change) =>
            {
                // A Width change comes from the user resizing; for an auto-sized column (Width is
                // NaN), ActualWidth changes after measuring are synced too.
                if (change.PropertyName == nameof(GridViewColumn.Width) ||
                    (double.IsNaN(column.Width) && change.PropertyName == nameof(GridViewColumn.ActualWidth)))
                    SyncFileColumn(column, columnIndex);
            };
        }
    }

    void SyncFileColumn(GridViewColumn source, int index)
    {
        if (syncingFileColumns || fileColumnWidths is null) return;
        // An auto column has no fixed Width, so its measured ActualWidth is what gets shared.
        var width = double.IsNaN(source.Width) ? source.ActualWidth : source.Width;
        syncingFileColumns = true;
        try
        {
            // Keep the page’s planned widths current, including a page rendered before a later click.
            fileColumnWidths[index] = width;
            // Results.Items holds only the current page's rows; the column that raised the change
            // is skipped.
            foreach (PageRow row in Results.Items)
            {
                var view = (GridView)row.Files.View;
                var column = view.Columns[index];
                if (!ReferenceEquals(column, source)) column.Width = width;
            }
            // Keep the group column and preview cell aligned with the freshly measured file columns.
            ((GridView)Results.View).Columns[2].Width = fileColumnWidths.Sum() + 30;
        }
        finally { syncingFileColumns = false; }
    }

    void UpdatePager()
    {
        // Ceiling division; zero groups give zero pages, an empty label and both buttons disabled.
        var pages = (groups.Length + PageSize - 1) / PageSize;
        PageLabel.Text = pages == 0 ? "" : $"Page {pageIndex + 1:N0} of {pages:N0}";
        Previous.IsEnabled = !busy && pageIndex > 0;
        Next.IsEnabled = !busy && pageIndex + 1 < pages;
    }

    /// <summary>
    /// Only the lists on the current page are retagged; lists built for later pages read DeleteMode
    /// when created.
    /// </summary>
    void ChangeAction(object sender, RoutedEventArgs e)
    {
        var delete = DeleteMode.IsChecked == true;
        MoveButton.Content = delete ? "Review delete…" : "Review move…";
        MoveButton.Tag = delete ? "\uE74D" : "\uE8DE";
        foreach (PageRow row in Results.Items) row.Files.Tag = delete ? "Delete" : "Move";
    }

    private async void MoveCopies(object sender, RoutedEventArgs e)
    {
        var root = FolderPath.Text;
        // Snapshots every group on all pages with its chosen keeper; the snapshot is needed
        // because RunMove clears `groups` before the action runs.
        var rows = groups.Select(row => (row.Match, row.Keeper)).ToArray();
        var extra = rows.Sum(row => row.Match.Files.Length - 1);
        if (DeleteMode.IsChecked == true)
        {
            // Cancel is the default answer, so pressing Enter does not delete.
            if (MessageBox.Show(this, $"Send {extra:N0} extra copies to the Windows Recycle Bin? This applies to all pages.\n\nRestore deleted files from the Recycle Bin. Windows may prompt for permanent deletion if recycling is unavailable.", "Confirm duplicate deletion", OKCancel, Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK)
                await RunMove(() => MoveJournal.Delete(rows), "Deleted");
            return;
        }
        // The target folder sits directly under the scanned root.
        var destination = Path.Combine(root, MediaScanner.Harbor);
        if (MessageBox.Show(this, $"Move {extra:N0} extra copies to:\n{destination}\n\nEach group's selected copy stays in place. You can undo the move from this folder.", "Confirm duplicate move", OKCancel, Question) != MessageBoxResult.OK) return;
        await RunMove(() => MoveJournal.Move(root, rows), "Moved");
    }

    private async void UndoMoves(object sender, RoutedEventArgs e)
    {
        var root = FolderPath.Text;
        if (MessageBox.Show(this, "Restore the latest batch of extra copies in:\n" + root, "Confirm restore", OKCancel, Question) != MessageBoxResult.OK) return;
        await RunMove(() => MoveJournal.Undo(root), "Restored");
    }

    async Task RunMove(Func<MoveResult> action, string verb)
    {
        // Results are cleared first because the files are about to change and the shown groups
        // would be stale.
        ClearResults(); SetBusy(true); Status.Text = "Checking files and applying changes…";
        try
        {
            var result = await Task.Run(action);
            issues = result.Issues; Status.Text = $"{verb} {result.Count:N0} files. Scan again to refresh results.";
        }
        catch (Exception error) { Status.Text = error.Message; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// ShowPage(0) with no groups cancels any preview load and empties the list.
    /// </summary>
    void ClearResults() { groups = []; ShowPage(0); issues = []; }

    void SetBusy(bool value)
    {
        // `busy` is set first because UpdateScanButton and UpdatePager read it.
        busy = value; Choose.IsEnabled = DeleteMode.IsEnabled = !value;
        IncludePhotos.IsEnabled = IncludeVideos.IsEnabled = !value;
        UpdateScanButton();
        UndoButton.IsEnabled = !value && FolderPath.Text.Length > 0;
        CancelButton.IsEnabled = value && scan is not null;
        MoveButton.IsEnabled = !value && groups.Length > 0; Results.IsEnabled = !value;
        UpdatePager();
        IssuesButton.IsEnabled = !value && issues.Length > 0;
        // Appends to whatever status the caller just set, so the skipped count follows the
        // summary.
        if (!value && issues.Length > 0) Status.Text += $" {issues.Length:N0} skipped.";
    }

    void ShowIssues(object sender, RoutedEventArgs e)
    {
        // Lists each skipped item on its own line in a read-only, scrollable box.
        var window = new Window
        {
            Owner = this, Title = "Skipped files and folders", Width = 760, Height = 380,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBox
            {
                Text = string.Join(Environment.NewLine, issues),
                IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.Wrap, Padding = new Thickness(12)
            }
        };
        window.ShowDialog();
    }

    /// <summary>
    /// One duplicate group for the results, with a 1-based index for its label and a keeper the
    /// user can change.
    /// </summary>
    private sealed class GroupRow(Match match, int index)
    {
        internal Match Match { get; } = match;
        /// <summary>
        /// Prefers the first file whose name has no whole word "Copy" in any case; for example,
        /// "IMG_1 - Copy" is passed over for "IMG_1". If every name has it, the first file is kept.
        /// </summary>
        internal MediaFile Keeper { get; set; } = match.Files.FirstOrDefault(file =>
            !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(file.Path), @"\bCopy\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)) ?? match.Files[0];
        public string Label => $"Group {index} · {Match.Files.Length} copies";
    }

    /// <summary>
    /// One row of the current page, tying a group to its preview button and file list.
    /// </summary>
    private sealed record PageRow(GroupRow Group, Button Preview, ListView Files, bool StartsGroup)
    {
        public string Label => Group.Label;
    }
}
