/*
 * Drives the update engine end to end against TestHost: each test publishes a manifest and
 * package, makes a fresh USB folder at a known installed version, then runs either the engine
 * directly through Check or the updater's Main entry point. Check parses the same options Main
 * accepts, prefixed with the USB root, and runs the update check so that InstallUpdate, Manifest
 * and UpdateAvailable can be used afterwards. The tests cover silent install with backup and
 * version records, manifest and package validation, URL resolution, version ordering, rollback,
 * the download cache and cancellation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UpdateEngineTests
{
    /// <summary>
    /// A package holding only the app entry with the text "new app", shared by the tests that need
    /// a valid install.
    /// </summary>
    private static readonly byte[] NewPackage = TestHost.Zip(TestHost.AppEntry, "new app");

    private static UpdateEngine Check(string usb, params string[] args)
    {
        // Check(usb, "--manifest", url) parses {"--usb-root", usb, "--manifest", url}.
        string[] all = new string[args.Length + 2];
        all[0] = "--usb-root";
        all[1] = usb;
        args.CopyTo(all, 2);
        UpdateEngine engine = UpdateEngine.Create(UpdateOptions.Parse(all));
        engine.CheckForUpdate();
        return engine;
    }

    private static string HiddenFile(string usb, string name)
    {
        // A missing file throws here, which fails the test as an assertion would.
        return File.ReadAllText(Path.Combine(usb, ".MonsterStorage", name));
    }

    [Fact]
    public void SilentUpdateInstallsTheNewVersionAndFailsOnAFolderThatIsNoUsb()
    {
        using (TestHost host = new TestHost())
        {
            host.PublishUpdate("0.2.4", TestHost.Zip(TestHost.AppEntry, "new app", ".MonsterStorage/updater/windows/Updater.exe", "new updater"));
            string usb = host.MakeUsb("0.2.0");
            Directory.CreateDirectory(Path.Combine(usb, ".MonsterStorage", "app", "windows", "previous"));
            // A real process that lives about a second; passing its id with --wait-pid and then
            // asserting it has exited shows that Main waited for it.
            Process keeper = Process.Start("sleep", "1");
            try
            {
                MonsterStorageKeeperUpdater.Main(new string[] { "--silent", "--wait-pid", keeper.Id.ToString(), "--usb-root", usb });
                Assert.True(keeper.HasExited);
                Assert.Equal(0, Environment.ExitCode);
                // The new app lands in current, while the old current is kept in the pre-created
                // previous folder.
                Assert.Equal("new app", TestHost.App(usb, "current"));
                Assert.Equal("old app", TestHost.App(usb, "previous"));
                // Exactly one backup folder is made for this single install.
                Assert.Single(Directory.GetDirectories(Path.Combine(usb, ".MonsterStorage", "recovery", "update-backup")));
                Assert.Equal("new updater", HiddenFile(usb, Path.Combine("updater", "windows", "Updater.exe")));
                Assert.Contains("\"installedVersion\":\"0.2.4\"", HiddenFile(usb, "version.json"));
                Assert.Contains("\"installedVersion\":\"0.2.4\"", HiddenFile(usb, Path.Combine("app", "windows", "current", "app.version.json")));
                Assert.Contains("Updated 0.2.0 -> 0.2.4", HiddenFile(usb, Path.Combine("logs", "updater.log")));

                // Pointing the root at the hidden folder itself instead of the USB root must fail
                // with exit code 1.
                MonsterStorageKeeperUpdater.Main(new string[] { "--silent", "--usb-root", Path.Combine(usb, ".MonsterStorage") });
                Assert.Equal(1, Environment.ExitCode);
            }
            finally
            {
                // Reset so later tests do not inherit a failure code.
                Environment.ExitCode = 0;
            }
        }
    }

    [Fact]
    public void ManifestsThatBreakTheRulesAreRefused()
    {
        using (TestHost host = new TestHost())
        {
            string usb = host.MakeUsb("0.2.0");
            string sha = TestHost.Sha256(NewPackage);
            // Each manifest breaks one rule and is paired with a fragment of the expected message:
            // foreign appId, no version, a hash whose first character is not hex, and a plain-HTTP
            // package URL on a non-loopback host.
            string[] manifestsAndErrors =
            {
                "{\"appId\":\"other-app\",\"version\":\"0.2.4\",\"packageUrl\":\"p.zip\",\"sha256\":\"" + sha + "\"}", "MonsterStorage Keeper 用ではありません",
                "{\"appId\":\"monsterstorage-keeper\",\"packageUrl\":\"p.zip\",\"sha256\":\"" + sha + "\"}", "更新バージョンがありません",
                "{\"appId\":\"monsterstorage-keeper\",\"version\":\"0.2.4\",\"packageUrl\":\"p.zip\",\"sha256\":\"" + "g" + sha.Substring(1) + "\"}", "SHA-256が正しくありません",
                "{\"appId\":\"monsterstorage-keeper\",\"version\":\"0.2.4\",\"packageUrl\":\"http://downloads.example/p.zip\",\"sha256\":\"" + sha + "\"}", "更新パッケージURLはHTTPS",
            };
            for (int i = 0; i < manifestsAndErrors.Length; i += 2)
            {
                host.Publish("update.json", Encoding.UTF8.GetBytes(manifestsAndErrors[i]));
                // The refusal happens in CheckForUpdate, before any install starts.
                Exception error = Assert.Throws<Exception>(delegate { Check(usb); });
                Assert.Contains(manifestsAndErrors[i + 1], error.Message);
            }
            // The same rule applies to the manifest URL itself; the host's own plain-HTTP loopback
            // URL passes in the other tests, so this refusal turns on the remote host.
            Exception offLoopback = Assert.Throws<Exception>(delegate { Check(usb, "--manifest", "http://downloads.example/update.json"); });
            Assert.Contains("更新情報URLはHTTPS", offLoopback.Message);
        }
    }

    [Fact]
    public void PackageUrlIsResolvedAgainstTheManifestAndDownloadUrlStandsInForIt()
    {
        using (TestHost host = new TestHost())
        {
            string usb = host.MakeUsb("0.2.0");
            string sha = TestHost.Sha256(NewPackage);
            host.Publish("feed/update.json", TestHost.Manifest("0.2.4", "../files/p.zip", sha));
            // The relative URL resolves against the manifest's location: BaseUrl +
            // "feed/update.json" with "../files/p.zip" gives BaseUrl + "files/p.zip".
            Assert.Equal(host.BaseUrl + "files/p.zip", Check(usb, "--manifest", host.BaseUrl + "feed/update.json").Manifest.PackageUrl);

            // With no packageUrl key, downloadUrl is used as given.
            host.Publish("update.json", Encoding.UTF8.GetBytes(
                "{\"appId\":\"monsterstorage-keeper\",\"version\":\"0.2.4\",\"downloadUrl\":\"https://downloads.example/p.zip\",\"sha256\":\"" + sha + "\"}"));
            Assert.Equal("https://downloads.example/p.zip", Check(usb).Manifest.PackageUrl);
        }
    }

    [Fact]
    public void AVersionThatIsNotNewerIsNoUpdateButForceInstallsIt()
    {
        using (TestHost host = new TestHost())
        {
            // 0.9.0 against installed 0.10.0: compared part by part, 9 < 10, so it is older, even
            // though as text "0.9.0" sorts after "0.10.0".
            host.PublishUpdate("0.9.0", NewPackage);
            string usb = host.MakeUsb("0.10.0");
            try
            {
                Assert.False(Check(usb).UpdateAvailable);
                // Without --force, Main installs nothing and current keeps the old app.
                MonsterStorageKeeperUpdater.Main(new string[] { "--silent", "--usb-root", usb });
                Assert.Equal("old app", TestHost.App(usb, "current"));
                MonsterStorageKeeperUpdater.Main(new string[] { "--silent", "--force", "--usb-root", usb });
                Assert.Equal(0, Environment.ExitCode);
                Assert.Equal("new app", TestHost.App(usb, "current"));
            }
            finally
            {
                Environment.ExitCode = 0;
            }
        }
    }

    [Fact]
    public void BadPackagesStopTheUpdateWithCurrentUntouched()
    {
        using (TestHost host = new TestHost())
        {
            string usb = host.MakeUsb("0.2.0");
            // An entry that climbs out of its extraction folder, plus a valid app entry, so only
            // the path rule can fail.
            byte[] climbing = TestHost.Zip("../../escaped.txt", "x", TestHost.AppEntry, "new app");
            byte[] noApp = TestHost.Zip(".MonsterStorage/app/windows/current/readme.txt", "x");
            // Triples of served package, hash claimed in the manifest and expected message
            // fragment: NewPackage under noApp's hash, a matching hash with a climbing entry, and
            // a valid zip that has no app entry.
            object[] packagesAndErrors =
            {
                NewPackage, TestHost.Sha256(noApp), "SHA-256が一致しません",
                climbing, TestHost.Sha256(climbing), "不正なパス",
                noApp, TestHost.Sha256(noApp), "Windows アプリがありません",
            };
            // The same USB is reused each round, which works only because each failure leaves
            // current untouched, as the loop asserts.
            for (int i = 0; i < packagesAndErrors.Length; i += 3)
            {
                host.Publish("package.zip", (byte[])packagesAndErrors[i]);
                host.Publish("update.json", TestHost.Manifest("0.2.4", "package.zip", (string)packagesAndErrors[i + 1]));
                UpdateEngine engine = Check(usb);
                Exception error = Assert.Throws<Exception>(delegate { engine.InstallUpdate(); });
                Assert.Contains((string)packagesAndErrors[i + 2], error.Message);
                Assert.Equal("old app", TestHost.App(usb, "current"));
            }
            // The climbing entry must not have been written into the hidden folder either.
            Assert.False(File.Exists(Path.Combine(usb, ".MonsterStorage", "escaped.txt")));
        }
    }

    [Fact]
    public void AFailureAfterTheBackupRollsCurrentBack()
    {
        using (TestHost host = new TestHost())
        {
            host.PublishUpdate("0.2.4", TestHost.Zip(TestHost.AppEntry, "new app", ".MonsterStorage/updater/windows/Updater.exe", "new updater"));
            string usb = host.MakeUsb("0.2.0");
            // A plain file named windows where the updater folder belongs makes writing
            // updater/windows/Updater.exe fail after the backup is taken, forcing the rollback
            // path.
            Directory.CreateDirectory(Path.Combine(usb, ".MonsterStorage", "updater"));
            File.WriteAllText(Path.Combine(usb, ".MonsterStorage", "updater", "windows"), "a file where the updater folder belongs");
            UpdateEngine engine = Check(usb);
            Assert.ThrowsAny<Exception>(delegate { engine.InstallUpdate(); });
            Assert.Equal("old app", TestHost.App(usb, "current"));
            Assert.Contains("Rollback completed", HiddenFile(usb, Path.Combine("logs", "updater.log")));
        }
    }

    [Fact]
    public void ADownloadedPackageWithTheRightHashIsUsedWithoutTheServer()
    {
        using (TestHost host = new TestHost())
        {
            // The manifest names a package the host never published, so a download would get 404.
            host.Publish("update.json", TestHost.Manifest("0.2.4", "missing.zip", TestHost.Sha256(NewPackage)));
            string usb = host.MakeUsb("0.2.0");
            string downloads = Path.Combine(usb, ".MonsterStorage", "cache", "downloads");
            Directory.CreateDirectory(downloads);
            // The cached file name carries the manifest's version and its bytes match the manifest
            // hash, so the install proceeds from the cache.
            File.WriteAllBytes(Path.Combine(downloads, "MonsterStorageKeeper-v0.2.4.zip"), NewPackage);
            Check(usb).InstallUpdate();
            Assert.Equal("new app", TestHost.App(usb, "current"));
        }
    }

    [Fact]
    public void RequestCancelBeforeInstallCancelsIt()
    {
        using (TestHost host = new TestHost())
        {
            host.PublishUpdate("0.2.4", NewPackage);
            UpdateEngine engine = Check(host.MakeUsb("0.2.0"));
            // Cancelling after the check but before install makes InstallUpdate throw
            // OperationCanceledException instead of starting.
            engine.RequestCancel();
            Assert.Throws<OperationCanceledException>(delegate { engine.InstallUpdate(); });
        }
    }
}
