using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FusePlayer.Services;

namespace FusePlayer;

/// <summary>
/// Shows what Quabenor keeps on disk, category by category: the folders of its cache, which it can
/// download again, and its own data beside them, which only backups bring back. It also sets the
/// cache profile and its size limit, and moves the cache to another folder.
/// </summary>
internal sealed class StorageManagerDialog : Window
{
    private readonly ListView _list = new() { MinHeight = 220, MaxHeight = 420 };
    private readonly TextBlock _summary = DialogLayout.Text(string.Empty, secondary: true);
    private readonly ComboBox _profile = DialogLayout.ComboBox();
    private readonly TextBox _limit = DialogLayout.TextBox(null);

    internal StorageManagerDialog()
    {
        Width = 720;
        var view = new GridView();
        foreach (var (header, property, width) in new[]
                 {
                     ("Catégorie", nameof(StorageCategoryRow.Name), 200d), ("Taille", nameof(StorageCategoryRow.SizeText), 90d),
                     ("Fichiers", nameof(StorageCategoryRow.CountText), 80d), ("Part", nameof(StorageCategoryRow.RatioText), 70d),
                     ("Récupération", nameof(StorageCategoryRow.Recovery), 220d)
                 })
        {
            view.Columns.Add(new GridViewColumn { Header = LocalizationService.Get(header), Width = width, DisplayMemberBinding = new Binding(property) });
        }
        _list.View = view;
        var body = new StackPanel();
        body.Children.Add(_summary);
        body.Children.Add(_list);
        body.Children.Add(DialogLayout.Field("Profil du cache", _profile));
        var limitRow = new DockPanel();
        var applyLimit = DialogLayout.Button("Appliquer", ApplyLimit);
        applyLimit.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(applyLimit, Dock.Right);
        limitRow.Children.Add(applyLimit);
        limitRow.Children.Add(_limit);
        body.Children.Add(DialogLayout.Field("Taille maximale du cache en Go (vide : sans limite)", limitRow));
        // The named profiles, and the active one when it is another.
        var active = CacheProfileService.ActiveProfile;
        DialogLayout.Fill(_profile, Enum.GetValues<CacheProfile>().Where(profile => profile <= CacheProfile.Custom || profile == active)
            .Select(profile => (profile.ToString(), CacheProfileService.DisplayName(profile))), active.ToString());
        ShowLimit();
        // Attached after the first fill, so showing the active profile selects nothing.
        _profile.SelectionChanged += (_, _) =>
        {
            if (_profile.SelectedValue is string key && Enum.TryParse<CacheProfile>(key, out var profile)) CacheProfileService.Select(profile);
            ShowLimit();
        };
        DialogLayout.Frame(this, "Stockage", body,
            DialogLayout.Button("Actualiser", () => _ = RefreshAsync()),
            DialogLayout.Button("Déplacer le cache…", () => _ = MoveCacheAsync()),
            DialogLayout.Button("Fermer", Close, accent: true));
        Loaded += (_, _) => _ = RefreshAsync();
    }

    /// <summary>
    /// The size limit of the active policy, in Go; empty when there is none.
    /// </summary>
    private void ShowLimit()
    {
        _limit.Text = CacheProfileService.Current.MaxCacheBytes is { } bytes
            ? (bytes / 1_073_741_824d).ToString("0.#", LocalizationService.CurrentCulture) : string.Empty;
    }

    /// <summary>
    /// An edit of the limit makes the policy custom (CacheProfileService.Change); an empty box
    /// removes the limit.
    /// </summary>
    private void ApplyLimit()
    {
        long? limit = null;
        if (!string.IsNullOrWhiteSpace(_limit.Text))
        {
            if (!double.TryParse(_limit.Text, NumberStyles.Float, LocalizationService.CurrentCulture, out var gigabytes) || gigabytes <= 0)
            {
                _summary.Text = LocalizationService.Get("Indiquez une taille en Go, ou laissez vide.");
                return;
            }
            limit = (long)Math.Min(gigabytes * 1_073_741_824d, long.MaxValue);
        }
        CacheProfileService.Change(policy => policy with { MaxCacheBytes = limit });
        // A real change makes the profile custom; selecting it again changes nothing more.
        _profile.SelectedValue = CacheProfileService.ActiveProfile.ToString();
        ShowLimit();
    }

    /// <summary>
    /// Moves the cache into the folder chosen, as a background task; a folder inside the cache is
    /// refused, since the move removes the old cache with all it holds.
    /// </summary>
    private async Task MoveCacheAsync()
    {
        var current = Path.GetFullPath(QuabenorStoragePaths.CacheRoot);
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = LocalizationService.Get("Déplacer le cache"), InitialDirectory = current };
        if (SecondaryWindowService.ShowDialog(dialog, this) != true) return;
        var target = Path.GetFullPath(dialog.FolderName);
        if ((target + Path.DirectorySeparatorChar).StartsWith(current + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            _summary.Text = LocalizationService.Get("Choisissez un dossier hors du cache actuel.");
            return;
        }
        IsEnabled = false;
        _summary.Text = LocalizationService.Get("Déplacement du cache…");
        try
        {
            await new QuabenorStorageManagerService(BackgroundTaskScheduler.Shared, MediaRepository.Shared).MoveCacheAsync(target);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            QuabenorMessageBox.Show(this, error.Message, LocalizationService.Get("Déplacer le cache"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { IsEnabled = true; }
        await RefreshAsync();
    }

    /// <summary>
    /// "0 o", "512 o", "1,5 Ko", "2,0 Mo"… in the interface culture, powers of 1024.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        string[] units = ["o", "Ko", "Mo", "Go", "To"];
        double value = Math.Max(0, bytes);
        int unit = 0;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return unit == 0
            ? $"{value.ToString("0", LocalizationService.CurrentCulture)} {units[unit]}"
            : $"{value.ToString("0.0", LocalizationService.CurrentCulture)} {units[unit]}";
    }

    private async Task RefreshAsync()
    {
        _summary.Text = LocalizationService.Get("Mesure en cours…");
        var report = await Task.Run(() => StorageUsage.Measure(QuabenorStoragePaths.DataRoot, QuabenorStoragePaths.CacheRoot));
        if (!IsLoaded) return;
        _list.ItemsSource = report.Categories.Select(category => new StorageCategoryRow(category, report.TotalBytes)).ToArray();
        _summary.Text = LocalizationService.Format("Total : {0} — espace libre : {1} — cache : {2}",
            FormatBytes(report.TotalBytes), FormatBytes(report.FreeBytes), report.CacheRoot);
    }
}

/// <summary>
/// What Quabenor keeps on disk, measured for the storage manager.
/// </summary>
internal static class StorageUsage
{
    /// <summary>
    /// One category per folder of the cache root, then the files and other folders of the data
    /// root (the cache root excluded when it lies inside), largest first. Free space is that of the
    /// cache root's drive.
    /// </summary>
    internal static StorageReport Measure(string dataRoot, string cacheRoot)
    {
        var categories = new List<StorageCategory>();
        var cache = Path.GetFullPath(cacheRoot);
        if (Directory.Exists(cache))
        {
            foreach (var folder in Directory.EnumerateDirectories(cache))
            {
                var (bytes, count) = Size(folder, null);
                categories.Add(new StorageCategory(Path.GetFileName(folder), folder, bytes, count, "Retéléchargé au besoin", false));
            }
            var (looseBytes, looseCount) = SizeOfFiles(cache);
            if (looseCount > 0) categories.Add(new StorageCategory("Index du cache", cache, looseBytes, looseCount, "Reconstruit au besoin", false));
        }
        var data = Path.GetFullPath(dataRoot);
        if (Directory.Exists(data))
        {
            var (dataBytes, dataCount) = Size(data, cache);
            categories.Add(new StorageCategory("Données de Quabenor", data, dataBytes, dataCount, "Restaurées depuis une sauvegarde", true));
        }
        long free = 0;
        try
        {
            var drive = Path.GetPathRoot(cache);
            if (!string.IsNullOrEmpty(drive)) free = new DriveInfo(drive).AvailableFreeSpace;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
        var ordered = categories.OrderByDescending(category => category.Bytes).ToArray();
        return new StorageReport(ordered, ordered.Sum(category => category.Bytes), free, cache);
    }

    private static (long Bytes, int Count) SizeOfFiles(string folder)
    {
        long bytes = 0;
        int count = 0;
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles())
        {
            bytes += file.Length;
            count++;
        }
        return (bytes, count);
    }

    /// <summary>
    /// Files under folder, the skipped folder and its content left out; unreadable folders count
    /// as empty.
    /// </summary>
    private static (long Bytes, int Count) Size(string folder, string? skipped)
    {
        long bytes = 0;
        int count = 0;
        var pending = new Stack<string>([folder]);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (skipped is not null && string.Equals(Path.GetFullPath(current).TrimEnd(Path.DirectorySeparatorChar),
                    skipped.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                var (fileBytes, fileCount) = SizeOfFiles(current);
                bytes += fileBytes;
                count += fileCount;
                foreach (var child in Directory.EnumerateDirectories(current)) pending.Push(child);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return (bytes, count);
    }
}
