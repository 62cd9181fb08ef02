/*
 * Runs a WPF launcher window that reads a JSON patch manifest and patch notes from the server,
 * compares the files beside the launcher against that manifest, downloads and verifies whatever
 * differs, and then allows the client to start. CheckForUpdatesAsync drives the whole flow once
 * the window loads. It loads the notes, reads the manifest and compares local files: a size-only
 * pass when the stored installed manifest matches the server's, a SHA-256 pass otherwise. It then
 * downloads mismatches in parallel into a staging folder, moves them over the install and compares
 * again. The manifest is saved as installed, and play is enabled, only when that final comparison
 * finds nothing left to patch; _isChecking prevents overlapping checks and _isReadyToPlay gates
 * PlayButton_Click.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PatchJson;
using Path = System.IO.Path;

namespace LauncherV2;

public partial class MainWindow : Window
{
    /// <summary>
    /// Used for the launch path, for the running-process check before patching, and as one of the
    /// names a patch may never replace.
    /// </summary>
    private const string ClientExecutableName = "ClientVortice.exe";
    private const string DiscordUrl = "https://discord.gg/INVITE_CODE";
    /// <summary>
    /// Upper bound on files downloaded at the same time by Parallel.ForEachAsync in
    /// DownloadAndApplyPatchAsync.
    /// </summary>
    private const int MaxParallelDownloads = 6;
    /// <summary>
    /// Counts every try including the first, so a value of 3 allows at most two retries per file.
    /// </summary>
    private const int MaxDownloadAttempts = 3;
    /// <summary>
    /// Case-insensitive so that manifest paths differing only in letter case, such as "Data/A.bin"
    /// and "data/a.bin", are treated as one file when manifests are compared.
    /// </summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// One client serves the notes, the manifest and every file download, including the concurrent
    /// ones.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    private readonly LauncherSettings _settings;
    private readonly string _baseDirectory = AppContext.BaseDirectory;
    private readonly string _installedManifestPath;
    private readonly string _patchNotesPath;
    /// <summary>
    /// True only while CheckForUpdatesAsync runs; its finally block clears it on every exit path.
    /// </summary>
    private bool _isChecking;
    /// <summary>
    /// Set only by CheckForUpdatesAsync; PlayButton_Click and SetResultStatus read it to decide
    /// whether the client may start.
    /// </summary>
    private bool _isReadyToPlay;

    public MainWindow()
    {
        InitializeComponent();
        // Settings must be loaded here, before ConfigureLauncher, which reads the build type and
        // manifest URL from them.
        _settings = LauncherSettings.Load(Path.Combine(_baseDirectory, "launcher.config.json"));
        _installedManifestPath = Path.Combine(_baseDirectory, ".launcher", "installed-manifest.json");
        _patchNotesPath = Path.Combine(_baseDirectory, ".launcher", "patch-notes.json");
        ConfigureLauncher();
        // The update check starts after the window has loaded, so the status text and progress bar
        // visibly change while it runs.
        Loaded += async (_, _) => await CheckForUpdatesAsync();
    }

    /// <summary>
    /// Puts the window in its waiting state: default notes, the online image, a checking message
    /// and a disabled play button until a check succeeds.
    /// </summary>
    private void ConfigureLauncher()
    {
        PatchDetailText.Text = "Versión: " + _settings.BuildType;
        ManifestText.Text = "Servidor de parche: " + _settings.ManifestUrl;
        // ManifestText.Text must be set before this call, because ApplyPatchNotes rebuilds the
        // manifest line from that text.
        ApplyPatchNotes(PatchNotesDocument.Default);
        SetServerIndicator(true);
        PatchStatusText.Text = "Comprobando actualizaciones...";
        PlayButton.IsEnabled = false;
    }

    /// <summary>
    /// Shows the server's notes and caches them on disk; if any step throws, it falls back to the
    /// cached copy, and failing that to PatchNotesDocument.Default.
    /// </summary>
    private async Task LoadPatchNotesAsync()
    {
        try
        {
            // A timestamp cache-buster makes every request fetch fresh notes instead of a cached
            // response.
            using var stream = await _httpClient.GetStreamAsync(WithCacheBuster(_settings.PatchNotesUrl));
            var notes = await JsonSerializer.DeserializeAsync<PatchNotesDocument>(stream, LauncherJsonContext.Default.PatchNotesDocument);
            ApplyPatchNotes(notes ?? PatchNotesDocument.Default);
            // A null result, from a JSON body of "null", shows the defaults and leaves the cached
            // file untouched.
            await SavePatchNotesAsync(notes);
        }
        catch
        {
            var localNotes = await ReadPatchNotesAsync();
            ApplyPatchNotes(localNotes ?? PatchNotesDocument.Default);
        }
    }

    /// <summary>
    /// Returns null both when the cache file is absent and when it cannot be read or parsed, so
    /// callers only need one fallback.
    /// </summary>
    private async Task<PatchNotesDocument?> ReadPatchNotesAsync()
    {
        if (!File.Exists(_patchNotesPath))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(_patchNotesPath);
            return await JsonSerializer.DeserializeAsync(stream, LauncherJsonContext.Default.PatchNotesDocument);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Skips null so that an empty server response never overwrites a good cached copy.
    /// </summary>
    private async Task SavePatchNotesAsync(PatchNotesDocument? notes)
    {
        if (notes is null)
        {
            return;
        }

        // The .launcher folder may not exist yet on the first run.
        Directory.CreateDirectory(Path.GetDirectoryName(_patchNotesPath)!);
        await using var output = File.Create(_patchNotesPath);
        await JsonSerializer.SerializeAsync(output, notes, LauncherJsonContext.Default.PatchNotesDocument);
    }

    /// <summary>
    /// Rebuilds the notes panel from scratch: a title (the default title when blank), then heading
    /// and body of at most the first two items, skipping blank parts, and last the manifest line.
    /// </summary>
    private void ApplyPatchNotes(PatchNotesDocument notes)
    {
        PatchNotesPanel.Children.Clear();
        AddPatchNotesText(string.IsNullOrWhiteSpace(notes.Title) ? PatchNotesDocument.Default.Title : notes.Title, 12, FontWeights.Bold, "AccentBrush", new Thickness(0, 0, 0, 4));

        // Items beyond the second are never shown.
        foreach (var item in notes.Items.Take(2))
        {
            if (!string.IsNullOrWhiteSpace(item.Heading))
            {
                AddPatchNotesText(item.Heading, 12, FontWeights.Bold, "AccentBrush", new Thickness(0, 3, 0, 2));
            }

            if (!string.IsNullOrWhiteSpace(item.Body))
            {
                AddPatchNotesText(item.Body, 11, FontWeights.Normal, "MutedTextBrush", new Thickness(0, 0, 0, 5));
            }
        }

        // Children.Clear removed the old manifest line, so a new TextBlock carrying the same text
        // is assigned to ManifestText and appended; later writes to ManifestText.Text then reach
        // the block that is actually in the panel.
        ManifestText = CreatePatchNotesText(ManifestText.Text, 10, FontWeights.Normal, "SubtleTextBrush", new Thickness(0, 2, 0, 0));
        PatchNotesPanel.Children.Add(ManifestText);
    }

    private void AddPatchNotesText(string text, double fontSize, FontWeight fontWeight, string brushKey, Thickness margin)
    {
        PatchNotesPanel.Children.Add(CreatePatchNotesText(text, fontSize, fontWeight, brushKey, margin));
    }

    /// <summary>
    /// brushKey must name a brush resource reachable from the window; FindResource throws if it is
    /// missing.
    /// </summary>
    private TextBlock CreatePatchNotesText(string text, double fontSize, FontWeight fontWeight, string brushKey, Thickness margin)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = fontWeight,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource(brushKey),
            Margin = margin
        };
    }

    /// <summary>
    /// Refuses while a check is running or after a failed one, otherwise starts the client from the
    /// launcher folder with a fixed argument and closes the launcher.
    /// </summary>
    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isReadyToPlay)
        {
            MessageBox.Show(this, "Aún no iniciamos el Nova Online. Espera a que se actualicen las comprobaciones.", "Nova Patcher", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var clientPath = Path.Combine(_baseDirectory, ClientExecutableName);

        if (!File.Exists(clientPath))
        {
            MessageBox.Show(this, "No se encontró ClientVortice.exe junto al Launcher.", "Nova Patcher", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The launcher folder is the working directory, so any relative paths the client uses
        // resolve against the install.
        Process.Start(new ProcessStartInfo(clientPath)
        {
            WorkingDirectory = _baseDirectory,
            UseShellExecute = true,
            Arguments = "CLIENT_LAUNCH_KEY"
        });

        Close();
    }

    /// <summary>
    /// Any call that arrives while a check is running returns at once without waiting for that
    /// check.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (_isChecking)
        {
            return;
        }

        _isChecking = true;
        // Cleared before any work, so the play button refuses during the check even if a previous
        // check had succeeded.
        _isReadyToPlay = false;

        try
        {
            // The inner catch turns any failure into a failed status: network, JSON, a running
            // client, a protected file, lack of disk space or a failed download. The outer finally
            // clears the guard, also after the early return for a null manifest.
            try
            {
                SetStatus("Consultando el servidor de parche...", 12);
                await LoadPatchNotesAsync();

                using var stream = await _httpClient.GetStreamAsync(WithCacheBuster(_settings.ManifestUrl));
                var manifest = await JsonSerializer.DeserializeAsync(stream, LauncherJsonContext.Default.PatchManifest);

                // Null only when the manifest body is the JSON literal null; a malformed body
                // throws into the catch instead.
                if (manifest is null)
                {
                    SetResultStatus("No se pudo leer la versión oficial de Launcher en este momento.", 0);
                    return;
                }

                // Shows the pre-download counts before patching starts; they are replaced by the
                // download progress text while files arrive.
                var comparison = await CompareLocalFilesAsync(manifest);

                if (comparison.NeedsPatch)
                {
                    PatchDetailText.Text = $"{comparison.MissingFiles} nuevos, {comparison.ChangedFiles} cambiados - {comparison.DownloadSizeText}";
                    SpeedText.Text = $"{comparison.SameFiles}/{comparison.TotalFiles} al día";
                    await DownloadAndApplyPatchAsync(manifest, comparison.FilesToDownload);
                    // Compares again after patching, so the final counts describe the result on
                    // disk and any file still wrong keeps NeedsPatch true.
                    comparison = await CompareLocalFilesAsync(manifest);
                }

                _isReadyToPlay = !comparison.NeedsPatch;

                if (_isReadyToPlay)
                {
                    // Saved only when every file matches, which lets the next check take the
                    // size-only path in CompareLocalFilesAsync.
                    await SaveInstalledManifestAsync(manifest);
                }

                SetResultStatus(comparison.NeedsPatch ? "Hay una actualización de Launcher disponible." : "Launcher está al día.", 100);
                PatchDetailText.Text = $"{comparison.MissingFiles} nuevos, {comparison.ChangedFiles} cambiados - {comparison.DownloadSizeText}";
                SpeedText.Text = $"{comparison.SameFiles}/{comparison.TotalFiles} al día";
                ManifestText.Text = $"Servidor de parche: {manifest.BuildType} | Versión: {manifest.ReleaseVersion} | {comparison.TotalFiles} archivos".Trim();
            }
            catch (Exception exc)
            {
                SetResultStatus("No pudimos consultar el servidor de parche.", 0);
                // The exception message replaces the manifest line so the reason is visible in the
                // window.
                ManifestText.Text = exc.Message;
            }
        }
        finally
        {
            _isChecking = false;
        }
    }

    /// <summary>
    /// Returns lowercase hex; every comparison against manifest hashes ignores case anyway.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath)
    {
        await using var input = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(input);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Like ReadPatchNotesAsync: null when the file is absent or cannot be parsed.
    /// </summary>
    private async Task<PatchManifest?> ReadInstalledManifestAsync()
    {
        if (!File.Exists(_installedManifestPath))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(_installedManifestPath);
            return await JsonSerializer.DeserializeAsync(stream, LauncherJsonContext.Default.PatchManifest);
        }
        catch
        {
            return null;
        }
    }

    private async Task SaveInstalledManifestAsync(PatchManifest manifest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_installedManifestPath)!);
        await using var output = File.Create(_installedManifestPath);
        await JsonSerializer.SerializeAsync(output, manifest, LauncherJsonContext.Default.PatchManifest);
    }

    /// <summary>
    /// True only when build type (ignoring case), release version (exact), file count, and each
    /// server file's size and hash all match the stored manifest. A path repeated in the stored
    /// manifest makes ToDictionary throw; CheckForUpdatesAsync catches that and reports a failed
    /// check.
    /// </summary>
    private static bool HasSameManifest(PatchManifest? installedManifest, PatchManifest manifest)
    {
        if (installedManifest is null)
        {
            return false;
        }

        if (!string.Equals(installedManifest.BuildType, manifest.BuildType, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(installedManifest.ReleaseVersion, manifest.ReleaseVersion, StringComparison.Ordinal))
        {
            return false;
        }

        if (installedManifest.Files.Count != manifest.Files.Count)
        {
            return false;
        }

        var installedFiles = installedManifest.Files.ToDictionary(file => file.Path, PathComparer);
        foreach (var serverFile in manifest.Files)
        {
            if (!installedFiles.TryGetValue(serverFile.Path, out var installedFile))
            {
                return false;
            }

            if (installedFile.Size != serverFile.Size)
            {
                return false;
            }

            if (!string.Equals(installedFile.Sha256, serverFile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// With an identical stored manifest, hashes are trusted and only existence and size are
    /// checked; otherwise every matching-size file is hashed.
    /// </summary>
    private async Task<PatchComparison> CompareLocalFilesAsync(PatchManifest manifest)
    {
        var installedManifest = await ReadInstalledManifestAsync();
        if (HasSameManifest(installedManifest, manifest))
        {
            return CompareUsingInstalledManifest(manifest);
        }

        return await CompareUsingLocalFilesAsync(manifest);
    }

    /// <summary>
    /// Counts a file as up to date when it exists inside the install folder with the manifest size;
    /// its content is not hashed. A blank path or one resolving outside the folder counts as
    /// missing.
    /// </summary>
    private PatchComparison CompareUsingInstalledManifest(PatchManifest manifest)
    {
        var comparison = new PatchComparison { TotalFiles = manifest.Files.Count };

        for (var index = 0; index < manifest.Files.Count; index++)
        {
            var file = manifest.Files[index];
            // Spreads comparison progress over 15–95: with 4 files, the bar shows 15, 35, 55 and
            // 75 before each file.
            var percent = manifest.Files.Count == 0 ? 100 : (15 + (80d * index / manifest.Files.Count));
            SetProgress(percent);
            PatchStatusText.Text = $"Comprobando instalador anterior {index + 1}/{manifest.Files.Count}";

            var localPath = ResolveInstallPath(file.Path);
            if (localPath is null || !File.Exists(localPath))
            {
                comparison.MissingFiles++;
                comparison.DownloadBytes += file.Size;
                comparison.FilesToDownload.Add(file);
                continue;
            }

            var fileInfo = new FileInfo(localPath);
            if (fileInfo.Length == file.Size)
            {
                comparison.SameFiles++;
                continue;
            }

            comparison.ChangedFiles++;
            comparison.DownloadBytes += file.Size;
            comparison.FilesToDownload.Add(file);
        }

        return comparison;
    }

    /// <summary>
    /// Missing files and size mismatches are queued without hashing; a file of the right size is
    /// hashed and queued only if its SHA-256 differs from the manifest.
    /// </summary>
    private async Task<PatchComparison> CompareUsingLocalFilesAsync(PatchManifest manifest)
    {
        var comparison = new PatchComparison { TotalFiles = manifest.Files.Count };

        for (var index = 0; index < manifest.Files.Count; index++)
        {
            var file = manifest.Files[index];
            var percent = manifest.Files.Count == 0 ? 100 : (15 + (80d * index / manifest.Files.Count));
            SetProgress(percent);
            PatchStatusText.Text = $"Comprobando archivo {index + 1}/{manifest.Files.Count}";
            var localPath = ResolveInstallPath(file.Path);

            if (localPath is null || !File.Exists(localPath))
            {
                comparison.MissingFiles++;
                comparison.DownloadBytes += file.Size;
                comparison.FilesToDownload.Add(file);
                continue;
            }

            var fileInfo = new FileInfo(localPath);
            if (fileInfo.Length != file.Size)
            {
                comparison.ChangedFiles++;
                comparison.DownloadBytes += file.Size;
                comparison.FilesToDownload.Add(file);
                continue;
            }

            // Hashing is reached only after the size matches, so files already known to differ are
            // never read.
            var localHash = await ComputeSha256Async(localPath);
            if (string.Equals(localHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                comparison.SameFiles++;
            }
            else
            {
                comparison.ChangedFiles++;
                comparison.DownloadBytes += file.Size;
                comparison.FilesToDownload.Add(file);
            }
        }

        return comparison;
    }

    /// <summary>
    /// Checks everything that can refuse the patch first: client running, protected names, then
    /// disk space. Files are downloaded and verified into staging, then moved over the install, so
    /// a failure before the move loop leaves the install folder as it was.
    /// </summary>
    private async Task DownloadAndApplyPatchAsync(PatchManifest manifest, IReadOnlyList<PatchFileEntry> files)
    {
        if (files.Count == 0)
        {
            return;
        }

        if (IsClientRunning())
        {
            throw new InvalidOperationException(
                "Cierra Nova Online completamente — también la ventana de autenticación, no la de dentro del juego — antes de aplicar la actualización (se va a reemplazar el cliente actual).");
        }

        // These names are never overwritten by a patch. Every target is checked here, before any
        // download or move, so a refused patch leaves the install folder as it was.
        if (files.Any(file => IsClientExecutable(ResolveInstallPath(file.Path))))
        {
            throw new InvalidOperationException("El parche no incluye ni reemplaza el ejecutable principal.");
        }

        // Built from manifest sizes, not server headers, and used for both the disk-space check
        // and the progress percentage.
        var totalBytes = files.Sum(file => file.Size);
        EnsureDiskSpace(totalBytes);
        var stagingRoot = Path.Combine(_baseDirectory, ".launcher", "staging");
        Directory.CreateDirectory(stagingRoot);

        var downloadedBytes = 0L;
        var lastUiUpdateTicks = 0L;
        var stopwatch = Stopwatch.StartNew();
        // The Progress instance is created on the UI thread, so its callbacks run there. Updates
        // are throttled: a report less than 150 ms after the last refresh is skipped unless it
        // brings the total to totalBytes, so the final amount is always shown.
        var byteProgress = new Progress<long>(bytes =>
        {
            var total = Interlocked.Add(ref downloadedBytes, bytes);
            var now = Environment.TickCount64;
            if (now - Interlocked.Read(ref lastUiUpdateTicks) < 150 && total < totalBytes)
            {
                return;
            }

            Interlocked.Exchange(ref lastUiUpdateTicks, now);
            UpdateDownloadProgress(total, totalBytes, stopwatch);
        });
        var completed = 0;

        // If a file still fails after its retries, ForEachAsync cancels the remaining downloads
        // and rethrows, so the move loop below never runs.
        await Parallel.ForEachAsync(
            files,
            new ParallelOptions { MaxDegreeOfParallelism = MaxParallelDownloads },
            async (file, cancellationToken) =>
            {
                await DownloadFileWithRetryAsync(
                    manifest,
                    file,
                    stagingRoot,
                    byteProgress,
                    cancellationToken);

                // Counts completed files in finish order, not manifest order.
                var done = Interlocked.Increment(ref completed);
                await Dispatcher.InvokeAsync(() =>
                {
                    PatchStatusText.Text = $"Descargando archivo {done}/{files.Count}";
                    UpdateDownloadProgress(Interlocked.Read(ref downloadedBytes), totalBytes, stopwatch);
                });
            });

        // Moves run one by one on the UI thread; File.Move with overwrite replaces existing files,
        // and files moved before a failure stay moved.
        var applied = 0;
        foreach (var file in files)
        {
            // A path resolving outside the install folder stops the install with an error instead
            // of being skipped.
            var targetPath = ResolveInstallPath(file.Path)
                             ?? throw new InvalidOperationException("Ruta de archivo inválida en el parche: " + file.Path);

            var sourcePath = ResolveStagingPath(stagingRoot, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.Move(sourcePath, targetPath, overwrite: true);
            applied++;
            // Install progress covers 80–95: with 4 files, the bar reads 83.75, 87.5, 91.25 and
            // 95.
            SetProgress(80 + (15d * applied / files.Count));
            PatchStatusText.Text = $"Instalando archivo {applied}/{files.Count}";
        }
    }

    /// <summary>
    /// Tries DownloadFileAsync up to MaxDownloadAttempts times. The last try's exception propagates,
    /// so the parallel download fails and nothing is moved into place.
    /// </summary>
    private async Task DownloadFileWithRetryAsync(
        PatchManifest manifest,
        PatchFileEntry file,
        string stagingRoot,
        IProgress<long> progress,
        CancellationToken cancellationToken)
    {
        // The exception filter swallows failures of attempts 1 and 2 and retries at once with no
        // delay. Bytes reported by failed attempts stay in the running total, which
        // UpdateDownloadProgress clamps at 100 percent.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await DownloadFileAsync(manifest, file, stagingRoot, progress, cancellationToken);
                return;
            }
            catch when (attempt < MaxDownloadAttempts)
            {
            }
        }
    }

    /// <summary>
    /// Streams one file into its staging path, reporting every chunk, then requires the exact
    /// manifest size and SHA-256; either mismatch throws so the retry loop can try again.
    /// </summary>
    private async Task DownloadFileAsync(
        PatchManifest manifest,
        PatchFileEntry file,
        string stagingRoot,
        IProgress<long> progress,
        CancellationToken cancellationToken)
    {
        var destination = ResolveStagingPath(stagingRoot, file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        var sourceUrl = BuildUrl(manifest, file);
        // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
        // memory first.
        using var response = await _httpClient.GetAsync(
            sourceUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);

        response.EnsureSuccessStatusCode();
        // File.Create truncates any partial file left by an earlier attempt.
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = File.Create(destination))
        {
            var buffer = new byte[256 * 1024];
            int bytesRead;
            while ((bytesRead = await source.ReadAsync(buffer.AsMemory(), cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                progress.Report(bytesRead);
            }
        }

        // The size check runs first because it is cheap; hashing follows only when the length is
        // right.
        var downloadedFile = new FileInfo(destination);
        if (downloadedFile.Length != file.Size)
        {
            throw new InvalidOperationException("El archivo descargado quedó incompleto: " + file.Path);
        }

        var hash = await ComputeSha256Async(destination);
        if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("El hash del archivo no coincide: " + file.Path);
        }
    }

    /// <summary>
    /// Converts forward slashes, resolves the full path and requires it to lie under the staging
    /// root. The trailing separator keeps a sibling folder such as "staging2" from passing the
    /// prefix test, and "../x" throws.
    /// </summary>
    private static string ResolveStagingPath(string stagingRoot, string relativePath)
    {
        var cleaned = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var candidate = Path.GetFullPath(Path.Combine(stagingRoot, cleaned));
        var root = Path.GetFullPath(stagingRoot);
        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }

        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? candidate
            : throw new InvalidOperationException("Ruta de parche fuera de la carpeta del cliente: " + relativePath);
    }

    /// <summary>
    /// Same containment rule against the launcher folder, but returns null instead of throwing;
    /// blank paths also give null.
    /// </summary>
    private string? ResolveInstallPath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        var cleaned = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var candidate = Path.GetFullPath(Path.Combine(_baseDirectory, cleaned));
        var root = Path.GetFullPath(_baseDirectory);

        if (!root.EndsWith(Path.DirectorySeparatorChar))
        {
            root += Path.DirectorySeparatorChar;
        }

        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? candidate : null;
    }

    /// <summary>
    /// Prefers the manifest's base URL, normalized, over the configured one. The file hash is the
    /// cache-buster value, so the URL changes only when the file content changes.
    /// </summary>
    private string BuildUrl(PatchManifest manifest, PatchFileEntry file)
    {
        var baseUrl = string.IsNullOrWhiteSpace(manifest.PublicBaseUrl)
            ? _settings.PatchBuildBase
            : NormalizeBaseUrl(manifest.PublicBaseUrl);

        return WithCacheBuster(baseUrl + EncodeRelativePath(file.Path), file.Sha256);
    }

    /// <summary>
    /// Adds the launcherCacheBuster parameter with "&amp;" when the URL already has a query and "?"
    /// otherwise, defaulting to the current Unix time in milliseconds.
    /// </summary>
    private static string WithCacheBuster(string url, string? value = null)
    {
        value ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var separator = url.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        return url + separator + "launcherCacheBuster=" + Uri.EscapeDataString(value);
    }

    /// <summary>
    /// Escapes each path segment and drops empty ones: "Data Files//a b.pak" becomes
    /// "Data%20Files/a%20b.pak".
    /// </summary>
    private static string EncodeRelativePath(string path)
    {
        return string.Join("/", path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Trims, turns backslashes into forward slashes and ensures exactly one trailing slash is
    /// present before file paths are appended.
    /// </summary>
    private static string NormalizeBaseUrl(string url)
    {
        var normalized = url.Trim().Replace('\\', '/');
        return normalized.EndsWith("/", StringComparison.Ordinal) ? normalized : normalized + "/";
    }

    /// <summary>
    /// Maps byte progress onto 20–75 of the bar, with speed averaged since the download began. For
    /// 50 MB of 200 MB after 10 s: 25 percent puts the bar at 33.75, speed is 5 MB/s, and the
    /// estimate reads "00:30".
    /// </summary>
    private void UpdateDownloadProgress(long downloadedBytes, long totalBytes, Stopwatch stopwatch)
    {
        var percent = totalBytes <= 0 ? 100d : Math.Clamp(100d * downloadedBytes / totalBytes, 0, 100);
        SetProgress(20 + (55 * percent / 100));
        var seconds = stopwatch.Elapsed.TotalSeconds;
        var speed = seconds <= 0 ? 0 : downloadedBytes / seconds;
        var eta = FormatTime(speed <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Max(0, (totalBytes - downloadedBytes) / speed)));

        PatchDetailText.Text = PatchSizeFormatter.Format(downloadedBytes) + " de " + PatchSizeFormatter.Format(totalBytes);
        SpeedText.Text = speed <= 0 ? "Calculando velocidad..." : PatchSizeFormatter.Format((long)speed) + "/s | Tiempo estimado: " + eta;
    }

    /// <summary>
    /// Requires the download plus a reserve of the larger of 512 MiB or a tenth of the download. A
    /// 1 GiB download needs 1.5 GiB free; an 8 GiB download reserves 819.2 MiB.
    /// </summary>
    private void EnsureDiskSpace(long downloadBytes)
    {
        var driveRoot = Path.GetPathRoot(_baseDirectory) ?? _baseDirectory;
        var drive = new DriveInfo(driveRoot);
        var requiredFreeSpace = Math.Max(512L * 1024L * 1024L, downloadBytes / 10L);
        if (drive.AvailableFreeSpace < downloadBytes + requiredFreeSpace)
        {
            throw new InvalidOperationException(
                $"No hay espacio suficiente. Se necesitan {PatchSizeFormatter.Format(downloadBytes + requiredFreeSpace)} libres y solo hay {PatchSizeFormatter.Format(drive.AvailableFreeSpace)}.");
        }
    }

    /// <summary>
    /// Finds processes by the executable name without extension, then compares full module paths,
    /// so a same-named program elsewhere does not block patching. Each Process object is disposed
    /// after it is inspected.
    /// </summary>
    private bool IsClientRunning()
    {
        var expectedClientPath = Path.GetFullPath(Path.Combine(_baseDirectory, ClientExecutableName));
        return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ClientExecutableName)).Any(process =>
        {
            using (process)
            {
                try
                {
                    var processPath = process.MainModule?.FileName;
                    return !string.IsNullOrWhiteSpace(processPath)
                        && string.Equals(Path.GetFullPath(processPath), expectedClientPath, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    // If the process cannot be inspected, treat it as the client and avoid replacing files.
                    return true;
                }
            }
        });
    }

    /// <summary>
    /// Zero means no speed yet; from one hour up the hours are shown, so 3725 s reads "1:02:05" and
    /// 125 s reads "02:05".
    /// </summary>
    private static string FormatTime(TimeSpan value)
    {
        return value == TimeSpan.Zero
            ? "Calculando tiempo"
            : value.TotalHours >= 1
                ? $"{(int)value.TotalHours}:{value.Minutes:00}:{value.Seconds:00}"
                : $"{value.Minutes:00}:{value.Seconds:00}";
    }

    /// <summary>
    /// Matches only the file name, ignoring case and folder; a null path gives a null name and so
    /// returns false.
    /// </summary>
    private static bool IsClientExecutable(string? path)
    {
        var fileName = Path.GetFileName(path);
        return string.Equals(fileName, ClientExecutableName, StringComparison.OrdinalIgnoreCase)
               || string.Equals(fileName, "HEngine.dll", StringComparison.OrdinalIgnoreCase)
               || string.Equals(fileName, "Launcher.exe", StringComparison.OrdinalIgnoreCase)
               || string.Equals(fileName, "Nova Patcher.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The options dialog gets the same settings instance and config path, and blocks this window
    /// until it closes.
    /// </summary>
    private void OptionsButton_Click(object sender, RoutedEventArgs e)
    {
        new OptionsWindow(Path.Combine(_baseDirectory, "launcher.config.json"), _settings)
        {
            Owner = this
        }.ShowDialog();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SiteButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(DiscordUrl)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Lets the borderless window be dragged by its top bar.
    /// </summary>
    private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Used while work is in progress, so play stays disabled.
    /// </summary>
    private void SetStatus(string text, double percent)
    {
        PatchStatusText.Text = text;
        SetProgress(percent);
        PlayButton.IsEnabled = false;
    }

    /// <summary>
    /// Used for final outcomes; enables play only when the check left _isReadyToPlay true.
    /// </summary>
    private void SetResultStatus(string text, double percent)
    {
        PatchStatusText.Text = text;
        SetProgress(percent);
        PlayButton.IsEnabled = _isReadyToPlay;
    }

    /// <summary>
    /// The clip is 436 by 11 pixels, so 50 percent shows a 218-pixel fill; values outside 0–100 are
    /// clamped.
    /// </summary>
    private void SetProgress(double percent)
    {
        var fillPercent = Math.Clamp(percent, 0, 100);
        PatchProgressClip.Rect = new Rect(0, 0, 436 * fillPercent / 100, 11);
    }

    /// <summary>
    /// Relative URIs resolve to images packaged with the application.
    /// </summary>
    private void SetServerIndicator(bool isOnline)
    {
        var pack = isOnline ? "/assets/server_on.png" : "/assets/server_off.png";
        ServerStatusImage.Source = new BitmapImage(new Uri(pack, UriKind.Relative));
    }
}
