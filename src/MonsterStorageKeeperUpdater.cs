/*
 * Updates a MonsterStorage Keeper install on a USB drive, either from the command line or through
 * a window. Main parses options and, in silent mode, runs UpdateEngine directly: Create finds and
 * validates the drive root, CheckForUpdate downloads and checks the manifest, and InstallUpdate
 * downloads or reuses the package, verifies its SHA-256, extracts it to a staging folder, and
 * swaps the app folder. Create and CheckForUpdate must run before InstallUpdate, which refuses to
 * start without a Manifest. The cancel flag and the Installing flag are shared between
 * RequestCancel and the running install, so cancelling is refused once files start moving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public static class MonsterStorageKeeperUpdater
{
    [STAThread]
    public static void Main(string[] args)
    {
        // TLS 1.2 is forced for the manifest request and package download made through WebClient.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        UpdateOptions options = UpdateOptions.Parse(args);
        // Silent mode needs no window and reports only through the exit code: 0 when the check,
        // and any install, finish without throwing, and 1 on any exception, including a
        // cancellation.
        if (options.Silent)
        {
            try
            {
                UpdateEngine engine = UpdateEngine.Create(options);
                engine.CheckForUpdate();
                // With --force the package is installed even when the manifest version is not
                // newer than the installed one.
                if (engine.UpdateAvailable || options.Force)
                {
                    engine.InstallUpdate();
                }
                Environment.ExitCode = 0;
            }
            catch
            {
                Environment.ExitCode = 1;
            }
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new UpdaterForm(options));
    }
}

/// <summary>
/// Command-line settings; empty strings mean "not given" and make the engine fall back to detection
/// or to values stored on the drive.
/// </summary>
public sealed class UpdateOptions
{
    public string UsbRoot = "";
    public string ManifestUrl = "";
    public string SupportUrl = "https://downloads.example/downloads/ai-usbmemory-support/";
    public int WaitPid = 0;
    public bool Force = false;
    public bool Silent = false;
    public bool NoRestart = false;

    /// <summary>
    /// Arguments are matched exactly and case-sensitively, and anything unknown is skipped. A flag
    /// that takes a value only consumes the next argument if one exists, so a trailing "--manifest"
    /// is ignored. A --wait-pid value that fails to parse leaves WaitPid at 0, which disables
    /// waiting.
    /// </summary>
    public static UpdateOptions Parse(string[] args)
    {
        UpdateOptions options = new UpdateOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg == "--usb-root" && i + 1 < args.Length) options.UsbRoot = args[++i];
            else if (arg == "--manifest" && i + 1 < args.Length) options.ManifestUrl = args[++i];
            else if (arg == "--support" && i + 1 < args.Length) options.SupportUrl = args[++i];
            else if (arg == "--wait-pid" && i + 1 < args.Length) Int32.TryParse(args[++i], out options.WaitPid);
            else if (arg == "--force") options.Force = true;
            else if (arg == "--silent") options.Silent = true;
            else if (arg == "--no-restart") options.NoRestart = true;
        }
        return options;
    }
}

/// <summary>
/// Manifest values after CheckForUpdate has checked them: PackageUrl is absolute and Sha256 is 64
/// lowercase hex characters.
/// </summary>
public sealed class UpdateManifest
{
    public string AppId = "";
    public string Version = "";
    public string PackageUrl = "";
    public string Sha256 = "";
    public string ReleaseNotes = "";
}

public sealed class UpdateEngine
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
    private readonly UpdateOptions options;
    /// <summary>
    /// Volatile so that a set made by RequestCancel on another thread is seen by the 100 ms polling
    /// loop in DownloadPackage and by ThrowIfCancelled.
    /// </summary>
    private volatile bool cancelRequested;
    /// <summary>
    /// Set only while DownloadPackage is running, so RequestCancel can cancel an in-flight
    /// download.
    /// </summary>
    private WebClient activeClient;

    public Action<string> StatusChanged;
    public Action<int> ProgressChanged;

    public string UsbRoot { get; private set; }
    public string HiddenRoot { get; private set; }
    public string CurrentVersion { get; private set; }
    public string ManifestUrl { get; private set; }
    public UpdateManifest Manifest { get; private set; }
    public bool UpdateAvailable { get; private set; }
    public bool Installing { get; private set; }

    /// <summary>
    /// Reads version.json under the hidden folder once. A manifest URL given on the command line
    /// overrides the updateUrl stored on the drive.
    /// </summary>
    private UpdateEngine(UpdateOptions options, string root)
    {
        this.options = options;
        this.UsbRoot = NormalizeRoot(root);
        this.HiddenRoot = Path.Combine(UsbRoot, ".MonsterStorage");
        this.CurrentVersion = ReadInstalledVersion(HiddenRoot);
        this.ManifestUrl = string.IsNullOrWhiteSpace(options.ManifestUrl)
            ? ReadUpdateUrl(HiddenRoot)
            : options.ManifestUrl.Trim();
    }

    /// <summary>
    /// Without --usb-root, exactly one ready drive holding both marker files must be present. Zero
    /// or several matches throw so the user picks a drive in the window.
    /// </summary>
    public static UpdateEngine Create(UpdateOptions options)
    {
        string root = options.UsbRoot;
        if (string.IsNullOrWhiteSpace(root))
        {
            List<string> roots = FindUsbRoots();
            if (roots.Count == 0) throw new Exception("MonsterStorage USB が見つかりません。USBを接続してから再試行してください。");
            if (roots.Count > 1) throw new Exception("複数の MonsterStorage USB が接続されています。画面から対象USBを選択してください。");
            root = roots[0];
        }
        ValidateUsbRoot(root);
        return new UpdateEngine(options, root);
    }

    public static List<string> FindUsbRoots()
    {
        List<string> found = new List<string>();
        // A drive that throws while being probed, for example a disconnected network drive, is
        // skipped rather than stopping the scan.
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady) continue;
                string root = drive.RootDirectory.FullName;
                if (IsMonsterStorageRoot(root)) found.Add(NormalizeRoot(root));
            }
            catch { }
        }
        return found;
    }

    /// <summary>
    /// A root counts only if both .MonsterStorage\version.json and the launcher exe at the drive
    /// root exist. Bad paths return false instead of throwing.
    /// </summary>
    public static bool IsMonsterStorageRoot(string root)
    {
        if (String.IsNullOrWhiteSpace(root)) {
            return false;
        }

        try {
            string normalizedRoot = NormalizeRoot(root);
            return File.Exists(Path.Combine(normalizedRoot, ".MonsterStorage", "version.json"))
                && File.Exists(Path.Combine(normalizedRoot, "MonsterStorage Keeper.exe"));
        } catch {
            return false;
        }
    }

    public static string ReadInstalledVersionForRoot(string root)
    {
        return ReadInstalledVersion(Path.Combine(NormalizeRoot(root), ".MonsterStorage"));
    }

    /// <summary>
    /// Ignored once Installing is true, because the folder moves that follow cannot be stopped
    /// halfway. The flag stays set until InstallUpdate's finally block clears it.
    /// </summary>
    public void RequestCancel()
    {
        if (Installing) return;
        cancelRequested = true;
        try { if (activeClient != null) activeClient.CancelAsync(); } catch { }
    }

    public void CheckForUpdate()
    {
        ThrowIfCancelled();
        Report("更新情報を確認しています...", 5);
        // The stored or overridden manifest URL must be HTTPS, or plain HTTP on a loopback host,
        // before anything is fetched.
        EnsureAllowedUrl(ManifestUrl, "更新情報URL");

        string text;
        using (WebClient client = CreateWebClient())
        {
            text = client.DownloadString(ManifestUrl);
        }

        // The manifest must be a JSON object. An array or a scalar gives null here and is
        // rejected.
        Dictionary<string, object> raw = Json.DeserializeObject(text) as Dictionary<string, object>;
        if (raw == null) throw new Exception("更新情報の形式が正しくありません。");

        UpdateManifest manifest = new UpdateManifest();
        manifest.AppId = GetString(raw, "appId");
        manifest.Version = GetString(raw, "version");
        manifest.PackageUrl = GetString(raw, "packageUrl");
        // The package location may be given as "packageUrl" or, failing that, as "downloadUrl".
        if (String.IsNullOrWhiteSpace(manifest.PackageUrl)) {
            manifest.PackageUrl = GetString(raw, "downloadUrl");
        }
        // Lowercased so that it matches ComputeSha256's lowercase output. The length and hex
        // checks below reject anything that is not a 256-bit hex digest.
        manifest.Sha256 = GetString(raw, "sha256").ToLowerInvariant();
        manifest.ReleaseNotes = GetString(raw, "releaseNotes");

        if (manifest.AppId != "monsterstorage-keeper")
            throw new Exception("この更新情報は MonsterStorage Keeper 用ではありません。");
        if (String.IsNullOrWhiteSpace(manifest.Version))
            throw new Exception("更新バージョンがありません。");
        if (manifest.Sha256.Length != 64 || !IsHex(manifest.Sha256))
            throw new Exception("更新パッケージのSHA-256が正しくありません。");

        Uri manifestUri = new Uri(ManifestUrl);
        Uri packageUri;
        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out packageUri))
            packageUri = new Uri(manifestUri, manifest.PackageUrl);
        manifest.PackageUrl = packageUri.AbsoluteUri;
        EnsureAllowedUrl(manifest.PackageUrl, "更新パッケージURL");

        Manifest = manifest;
        // Strictly greater only, so an equal or older manifest version leaves UpdateAvailable
        // false.
        UpdateAvailable = CompareVersions(manifest.Version, CurrentVersion) > 0;
        Report(UpdateAvailable ? "新しいバージョンがあります。" : "現在のバージョンは最新版です。", 10);
    }

    public void InstallUpdate()
    {
        if (Manifest == null) throw new Exception("先に更新情報を確認してください。");
        ThrowIfCancelled();
        // Blocks up to 30 seconds for the process passed in --wait-pid, so the app files are not
        // in use when moved.
        WaitForMainProcess();

        string downloadDir = Path.Combine(HiddenRoot, "cache", "downloads");
        // A fresh GUID folder per run keeps leftovers from an earlier failed run from mixing into
        // this extraction. The finally block deletes it.
        string stagingRoot = Path.Combine(HiddenRoot, "cache", "update-staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(downloadDir);
        Directory.CreateDirectory(stagingRoot);

        // The version is filtered to safe file-name characters, so "1.2.3" gives
        // "MonsterStorageKeeper-v1.2.3.zip".
        string packageName = "MonsterStorageKeeper-v" + SafeFilePart(Manifest.Version) + ".zip";
        string zipPath = Path.Combine(downloadDir, packageName);
        bool backupCreated = false;
        string currentDir = Path.Combine(HiddenRoot, "app", "windows", "current");
        string previousDir = Path.Combine(HiddenRoot, "app", "windows", "previous");

        try
        {
            string localPackage = FindMatchingLocalPackage(packageName);
            if (!String.IsNullOrWhiteSpace(localPackage))
            {
                Report("ダウンロード済みの更新パッケージを使用します...", 60);
                // When the match is already the cache file itself, the copy is skipped, because a
                // file cannot be copied onto itself.
                if (!PathsEqual(localPackage, zipPath)) File.Copy(localPackage, zipPath, true);
            }
            else
            {
                DownloadPackage(Manifest.PackageUrl, zipPath);
            }

            ThrowIfCancelled();
            Report("ダウンロードしたファイルを検証しています...", 65);
            // The hash is checked again even for a reused local package, since the cache copy
            // could have changed after FindMatchingLocalPackage looked at it.
            string actual = ComputeSha256(zipPath);
            if (!String.Equals(actual, Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new Exception("SHA-256が一致しません。更新を中止しました。");

            Report("更新パッケージを準備しています...", 72);
            ExtractZipSafe(zipPath, stagingRoot);
            string stagedHidden = Path.Combine(stagingRoot, ".MonsterStorage");
            string stagedCurrent = Path.Combine(stagedHidden, "app", "windows", "current");
            // A package without the Windows exe in the expected staged layout is rejected before
            // any installed file is touched.
            string stagedExe = Path.Combine(stagedCurrent, "MonsterStorageKeeper.exe");
            if (!File.Exists(stagedExe))
                throw new Exception("更新パッケージに Windows アプリがありません。");

            ThrowIfCancelled();
            // From here on RequestCancel is ignored, and a failure after backupCreated triggers
            // the rollback below.
            Installing = true;
            Report("旧バージョンをバックアップしています...", 80);
            // Clears the "previous" slot first by moving any older backup into recovery, because
            // Directory.Move fails if the target exists.
            BackupPrevious(previousDir);
            if (Directory.Exists(currentDir))
            {
                // The current app becomes "previous". If no current folder exists, backupCreated
                // stays false and nothing is restored on failure.
                Directory.Move(currentDir, previousDir);
                backupCreated = true;
            }

            Report("新しいバージョンをインストールしています...", 88);
            Directory.CreateDirectory(Path.GetDirectoryName(currentDir));
            // A move rather than a copy, so staging and current must be on the same volume. Both
            // sit under the hidden folder here.
            Directory.Move(stagedCurrent, currentDir);
            InstallUpdater(stagedHidden);
            // Written after the app folder move, because it also writes app.version.json inside
            // the new current folder.
            WriteInstalledVersion(Manifest.Version);
            // CurrentVersion still holds the old version at this point, so the log reads "old ->
            // new".
            WriteLog("Updated " + CurrentVersion + " -> " + Manifest.Version);

            CurrentVersion = Manifest.Version;
            Report("更新が完了しました。", 100);
        }
        catch (Exception ex)
        {
            // Rollback deletes the partly installed current folder and moves "previous" back. If
            // that also fails, a combined message replaces the original exception. Otherwise the
            // original is rethrown unchanged.
            if (Installing && backupCreated)
            {
                try
                {
                    if (Directory.Exists(currentDir)) Directory.Delete(currentDir, true);
                    if (Directory.Exists(previousDir)) Directory.Move(previousDir, currentDir);
                    WriteLog("Rollback completed after error: " + ex.Message);
                }
                catch (Exception rollbackError)
                {
                    WriteLog("Rollback failed: " + rollbackError.Message);
                    throw new Exception(ex.Message + "\r\n復旧にも失敗しました: " + rollbackError.Message);
                }
            }
            else
            {
                WriteLog("Update failed before install: " + ex.Message);
            }
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so the engine can be used for another check. A
            // cancel made during this run does not carry over.
            Installing = false;
            cancelRequested = false;
            try { if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true); }
            catch { }
        }
    }

    public void RestartApplication()
    {
        // Starts the launcher at the drive root, not the app exe inside the hidden folder, with
        // the drive root as the working directory.
        string exe = Path.Combine(UsbRoot, "MonsterStorage Keeper.exe");
        if (!File.Exists(exe)) throw new Exception("起動ファイルが見つかりません。");
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = exe;
        psi.WorkingDirectory = UsbRoot;
        psi.UseShellExecute = true;
        Process.Start(psi);
    }

    private void DownloadPackage(string url, string destination)
    {
        Report("更新パッケージをダウンロードしています...", 15);
        // A stale partial file is removed first so a failed run cannot leave an old file that
        // looks complete.
        if (File.Exists(destination)) File.Delete(destination);

        ManualResetEvent completed = new ManualResetEvent(false);
        Exception downloadError = null;
        bool downloadCancelled = false;

        using (WebClient client = CreateWebClient())
        {
            activeClient = client;
            client.DownloadProgressChanged += delegate (object sender, DownloadProgressChangedEventArgs eventArgs)
            {
                // Maps download progress into the 15–60 band: 0% gives 15, 50% gives 37 by integer
                // division, and 100% gives 60.
                Report("更新パッケージをダウンロードしています...", 15 + (eventArgs.ProgressPercentage * 45 / 100));
            };
            client.DownloadFileCompleted += delegate (object sender, System.ComponentModel.AsyncCompletedEventArgs eventArgs)
            {
                downloadCancelled = eventArgs.Cancelled;
                downloadError = eventArgs.Error;
                completed.Set();
            };
            client.DownloadFileAsync(new Uri(url), destination);
            // The calling thread blocks here, waking every 100 ms to pass on a pending cancel. The
            // completed event ends the loop whether the download succeeded, failed or was
            // cancelled.
            while (!completed.WaitOne(100))
            {
                if (cancelRequested) client.CancelAsync();
            }
            activeClient = null;
        }
        completed.Dispose();

        // A partial file is deleted on cancel or error, so only complete downloads stay in the
        // cache for reuse.
        if (downloadCancelled || cancelRequested)
        {
            try { if (File.Exists(destination)) File.Delete(destination); } catch { }
            throw new OperationCanceledException("更新をキャンセルしました。");
        }
        if (downloadError != null)
        {
            try { if (File.Exists(destination)) File.Delete(destination); } catch { }
            throw downloadError;
        }
    }

    /// <summary>
    /// Looks in three places in order: the download cache, the running exe's folder, and that
    /// folder's parent. It returns the first file whose hash matches the manifest, or "" if none
    /// does. Unreadable candidates are skipped.
    /// </summary>
    private string FindMatchingLocalPackage(string packageName)
    {
        string baseDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        List<string> candidates = new List<string>();
        candidates.Add(Path.Combine(HiddenRoot, "cache", "downloads", packageName));
        candidates.Add(Path.Combine(baseDir, packageName));
        DirectoryInfo parent = Directory.GetParent(baseDir);
        if (parent != null) candidates.Add(Path.Combine(parent.FullName, packageName));

        foreach (string path in candidates)
        {
            try
            {
                if (File.Exists(path) && String.Equals(ComputeSha256(path), Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    return path;
            }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// Moves an existing "previous" folder into recovery under a timestamped name. A numeric suffix
    /// is appended while the name is taken.
    /// </summary>
    private void BackupPrevious(string previousDir)
    {
        if (!Directory.Exists(previousDir)) return;
        string recoveryRoot = Path.Combine(HiddenRoot, "recovery", "update-backup");
        Directory.CreateDirectory(recoveryRoot);
        string dest = Path.Combine(recoveryRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-windows-previous");
        int index = 2;
        while (Directory.Exists(dest)) dest = dest + "-" + index++;
        Directory.Move(previousDir, dest);
    }

    /// <summary>
    /// The updater is optional in a package. When this process is itself the installed updater, the
    /// new copy is written as Updater.next.exe, because Windows does not allow a running
    /// executable's file to be overwritten.
    /// </summary>
    private void InstallUpdater(string stagedHidden)
    {
        string source = Path.Combine(stagedHidden, "updater", "windows", "Updater.exe");
        if (!File.Exists(source)) return;
        string destDir = Path.Combine(HiddenRoot, "updater", "windows");
        string destination = Path.Combine(destDir, "Updater.exe");
        Directory.CreateDirectory(destDir);

        string currentExe = Process.GetCurrentProcess().MainModule.FileName;
        if (PathsEqual(currentExe, destination)) {
            File.Copy(source, Path.Combine(destDir, "Updater.next.exe"), true);
        } else {
            File.Copy(source, destination, true);
        }
    }

    /// <summary>
    /// Existing keys in version.json are kept, and schemaVersion and channel keep their values when
    /// present. The identity, version, layout, update URL and check time are always overwritten.
    /// The same map is written as UTF-8 without a byte order mark to both files.
    /// </summary>
    private void WriteInstalledVersion(string version)
    {
        string path = Path.Combine(HiddenRoot, "version.json");
        Dictionary<string, object> map = ReadJsonMap(path);
        map["appId"] = "monsterstorage-keeper";
        map["installedVersion"] = version;
        map["schemaVersion"] = map.ContainsKey("schemaVersion") ? map["schemaVersion"] : 1;
        map["channel"] = map.ContainsKey("channel") ? map["channel"] : "stable";
        map["layout"] = "hidden-folder-b";
        map["updateUrl"] = ManifestUrl;
        map["lastCheckAt"] = DateTime.UtcNow.ToString("o");
        File.WriteAllText(path, Json.Serialize(map), new UTF8Encoding(false));

        string appVersionPath = Path.Combine(HiddenRoot, "app", "windows", "current", "app.version.json");
        File.WriteAllText(appVersionPath, Json.Serialize(map), new UTF8Encoding(false));
    }

    private void WaitForMainProcess()
    {
        // No wait happens when no PID was given or when the PID is this process.
        if (options.WaitPid <= 0 || options.WaitPid == Process.GetCurrentProcess().Id) return;
        try
        {
            Process process = Process.GetProcessById(options.WaitPid);
            Report("MonsterStorage Keeper の終了を待っています...", 12);
            // GetProcessById throws ArgumentException when the process has already exited, which
            // counts as done. A process still running after 30 seconds aborts the install.
            if (!process.WaitForExit(30000)) throw new Exception("MonsterStorage Keeper を閉じてから再試行してください。");
        }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Logging failures are swallowed, so a read-only or full drive never turns a successful update
    /// into an error.
    /// </summary>
    private void WriteLog(string message)
    {
        try
        {
            string logDir = Path.Combine(HiddenRoot, "logs");
            Directory.CreateDirectory(logDir);
            File.AppendAllText(Path.Combine(logDir, "updater.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { }
    }

    private void Report(string text, int progress)
    {
        if (StatusChanged != null) StatusChanged(text);
        // Progress is clamped to 0–100 before reaching listeners.
        if (ProgressChanged != null) ProgressChanged(Math.Max(0, Math.Min(100, progress)));
    }

    private void ThrowIfCancelled()
    {
        if (cancelRequested) throw new OperationCanceledException("更新をキャンセルしました。");
    }

    private static WebClient CreateWebClient()
    {
        WebClient client = new WebClient();
        client.Encoding = Encoding.UTF8;
        client.Headers[HttpRequestHeader.UserAgent] = "MonsterStorage-Keeper-Updater/0.2.3";
        return client;
    }

    private static void EnsureAllowedUrl(string value, string label)
    {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
            throw new Exception(label + "が正しくありません。");
        // Plain HTTP is allowed only for loopback hosts such as localhost.
        bool localHttp = uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp;
        if (uri.Scheme != Uri.UriSchemeHttps && !localHttp)
            throw new Exception(label + "はHTTPSである必要があります。");
    }

    private static void ExtractZipSafe(string zipPath, string destination)
    {
        // The prefix ends in a separator, so a sibling such as "staging2" cannot pass the
        // StartsWith test for "staging".
        string prefix = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (ZipArchive archive = ZipFile.OpenRead(zipPath))
        {
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                if (String.IsNullOrWhiteSpace(relative)) continue;
                // Entries resolving outside the destination, such as "..\..\x.exe" or an absolute
                // path, fail the prefix check and abort the whole extraction.
                string output = Path.GetFullPath(Path.Combine(prefix, relative));
                if (!output.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("更新パッケージに不正なパスがあります。");
                // Zip directory entries end in a slash, which has already been converted to the
                // platform separator.
                if (relative.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(output);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    using (Stream input = entry.Open())
                    using (FileStream outputStream = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        input.CopyTo(outputStream);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the digest as 64 lowercase hex characters, two per byte.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(stream);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    private static bool IsHex(string value)
    {
        foreach (char c in value)
        {
            bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// Versions are compared numerically when both sides parse after normalizing, so "1.10" beats
    /// "1.9". Otherwise the comparison falls back to case-insensitive text order.
    /// </summary>
    private static int CompareVersions(string left, string right)
    {
        Version a;
        Version b;
        if (Version.TryParse(NormalizeVersion(left), out a) && Version.TryParse(NormalizeVersion(right), out b))
            return a.CompareTo(b);
        return String.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "v1.2.3-beta" becomes "1.2.3", and a single number such as "2" becomes "2.0", because
    /// System.Version needs at least two parts.
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        string trimmed = (value ?? "0").Trim().TrimStart('v', 'V');
        int dash = trimmed.IndexOf('-');
        if (dash >= 0) trimmed = trimmed.Substring(0, dash);
        string[] parts = trimmed.Split('.');
        if (parts.Length < 2) trimmed = trimmed + ".0";
        return trimmed;
    }

    /// <summary>
    /// A drive root such as "E:\" keeps its trailing separator, because "E:" alone would mean the
    /// current directory on E. Other paths lose it, so "E:\foo\" becomes "E:\foo".
    /// </summary>
    private static string NormalizeRoot(string root)
    {
        string full = Path.GetFullPath(root);
        return full == Path.GetPathRoot(full) ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static void ValidateUsbRoot(string root)
    {
        if (!IsMonsterStorageRoot(root)) {
            throw new Exception("選択された場所は MonsterStorage USB ではありません。");
        }
    }

    /// <summary>
    /// A missing file or key reads as "0.0.0", so any manifest version compares as newer.
    /// </summary>
    private static string ReadInstalledVersion(string hiddenRoot)
    {
        Dictionary<string, object> map = ReadJsonMap(Path.Combine(hiddenRoot, "version.json"));
        string version = GetString(map, "installedVersion");
        return String.IsNullOrWhiteSpace(version) ? "0.0.0" : version;
    }

    /// <summary>
    /// Falls back to a built-in manifest URL when version.json has no updateUrl.
    /// </summary>
    private static string ReadUpdateUrl(string hiddenRoot)
    {
        Dictionary<string, object> map = ReadJsonMap(Path.Combine(hiddenRoot, "version.json"));
        string url = GetString(map, "updateUrl");
        return String.IsNullOrWhiteSpace(url) ? "https://downloads.example/downloads/monsterstorage-keeper/update.json" : url;
    }

    /// <summary>
    /// A missing file or non-object JSON gives an empty map. Malformed JSON text makes the
    /// deserializer throw, and that is not caught here.
    /// </summary>
    private static Dictionary<string, object> ReadJsonMap(string path)
    {
        if (!File.Exists(path)) return new Dictionary<string, object>();
        Dictionary<string, object> result = Json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
        return result ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// A missing or null key gives "". Numbers and other values are converted to text, so 2 becomes
    /// "2".
    /// </summary>
    private static string GetString(Dictionary<string, object> map, string key)
    {
        object value;
        if (map == null || !map.TryGetValue(key, out value) || value == null) return "";
        return Convert.ToString(value);
    }

    /// <summary>
    /// Keeps only letters, digits, '.', '-' and '_'. For example "1/2" becomes "12", and input with
    /// nothing left becomes "update".
    /// </summary>
    private static string SafeFilePart(string value)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in value)
        {
            if (Char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_') sb.Append(c);
        }
        return sb.Length == 0 ? "update" : sb.ToString();
    }

    /// <summary>
    /// Paths are compared as full paths, ignoring case and trailing backslashes.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        string a = Path.GetFullPath(left).TrimEnd('\\');
        string b = Path.GetFullPath(right).TrimEnd('\\');
        return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
