/*
 * Runs an in-process HTTP server on a free loopback port that serves byte arrays published by
 * name, and builds throwaway USB-style folder trees whose update URL points at that server. A
 * background thread accepts requests and hands each one to the thread pool, which looks the path
 * up in the shared, locked file table, so tests can republish content between calls. Static
 * helpers build manifests, zip packages and lowercase SHA-256 hex that tests publish together.
 * Disposing releases any stalled response, closes the listener and deletes every folder MakeUsb
 * created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

// The tests' update server on http://127.0.0.1:<free port>/ and their temporary MonsterStorage USB folders.
public sealed class TestHost : IDisposable
{
    public const string AppEntry = ".MonsterStorage/app/windows/current/MonsterStorageKeeper.exe";

    private readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// Maps a request path without its leading slash, such as "feed/update.json", to the bytes
    /// served for it; locked because Answer reads it from pool threads while tests publish.
    /// </summary>
    private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    private readonly List<string> folders = new List<string>();
    /// <summary>
    /// Stalled is set once a StallPath response has sent its first half; that response then blocks
    /// until Release is set, which Dispose also does so no handler stays blocked.
    /// </summary>
    public readonly ManualResetEvent Stalled = new ManualResetEvent(false);
    public readonly ManualResetEvent Release = new ManualResetEvent(false);
    public readonly string BaseUrl;
    public string StallPath = "";

    public TestHost()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that same port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        // A background thread does not keep the test process alive after the tests end.
        Thread thread = new Thread(Serve);
        thread.IsBackground = true;
        thread.Start();
    }

    public void Publish(string name, byte[] content)
    {
        lock (files)
        {
            files[name] = content;
        }
    }

    public void PublishUpdate(string version, byte[] package)
    {
        // The manifest carries a relative package URL and the package's hash, so the updater
        // fetches package.zip from this same host and can verify it.
        Publish("update.json", Manifest(version, "package.zip", Sha256(package)));
        Publish("package.zip", package);
    }

    public string MakeUsb(string version)
    {
        // A GUID name keeps each call's folder separate; it is recorded so Dispose can delete it.
        string root = Path.Combine(Path.GetTempPath(), "msk-usb-" + Guid.NewGuid().ToString("N"));
        folders.Add(root);
        Directory.CreateDirectory(Path.Combine(root, ".MonsterStorage", "app", "windows", "current"));
        File.WriteAllText(Path.Combine(root, "MonsterStorage Keeper.exe"), "#!/bin/sh\necho started >> keeper.log\n");
        // version.json points the updater at this host's update.json, so checks run against
        // whatever the test published last.
        File.WriteAllText(Path.Combine(root, ".MonsterStorage", "version.json"),
            "{\"appId\":\"monsterstorage-keeper\",\"installedVersion\":\"" + version + "\",\"updateUrl\":\"" + BaseUrl + "update.json\"}");
        File.WriteAllText(Path.Combine(root, AppEntry), "old app");
        return root;
    }

    public void Dispose()
    {
        // Releasing first lets a stalled Answer finish before the listener closes; any write
        // errors are swallowed there.
        Release.Set();
        listener.Close();
        foreach (string folder in folders)
        {
            // Deletion failures, such as a file still held open, are ignored so cleanup never
            // fails a test.
            try { Directory.Delete(folder, true); } catch { }
        }
    }

    public static string App(string usb, string folder)
    {
        string path = Path.Combine(usb, ".MonsterStorage", "app", "windows", folder, "MonsterStorageKeeper.exe");
        // A missing file yields an empty string, so assertions compare text instead of throwing.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public static byte[] Manifest(string version, string packageUrl, string sha256)
    {
        return Encoding.UTF8.GetBytes("{\"appId\":\"monsterstorage-keeper\",\"version\":\"" + version + "\",\"packageUrl\":\"" + packageUrl
            + "\",\"sha256\":\"" + sha256 + "\",\"releaseNotes\":\"Notes for " + version + "\"}");
    }

    public static byte[] Zip(params string[] namesAndContents)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            // leaveOpen true keeps memory usable after the archive is disposed, which is when the
            // zip's central directory is written, so ToArray must come after this block.
            using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                // Arguments are name/content pairs: Zip("a.txt", "x", "b.txt", "y") makes two
                // entries; an odd count would index past the end.
                for (int i = 0; i < namesAndContents.Length; i += 2)
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(namesAndContents[i]).Open()))
                    {
                        writer.Write(namesAndContents[i + 1]);
                    }
                }
            }
            return memory.ToArray();
        }
    }

    public static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter gives dash-separated uppercase pairs; stripping dashes and lowercasing
            // yields the 64-character lowercase hex the manifests carry.
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose closes the listener, which ends this loop.
            try { context = listener.GetContext(); } catch { return; }
            // Each request runs on the pool, so one stalled response does not block later
            // requests.
            ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
        }
    }

    private void Answer(HttpListenerContext context)
    {
        // A request for "/feed/update.json" looks up "feed/update.json".
        string name = context.Request.Url.AbsolutePath.TrimStart('/');
        byte[] content;
        lock (files)
        {
            files.TryGetValue(name, out content);
        }
        try
        {
            if (content == null)
            {
                // Names never published get 404 with no body.
                context.Response.StatusCode = 404;
            }
            else
            {
                // Only the stall path is split: a 1001-byte file sends 500 bytes, waits, then
                // sends the remaining 501 after Release.
                int half = name == StallPath ? content.Length / 2 : content.Length;
                // The full length is declared up front, so while stalled the client sees an
                // incomplete body rather than a short complete one.
                context.Response.ContentLength64 = content.Length;
                context.Response.OutputStream.Write(content, 0, half);
                if (half < content.Length)
                {
                    context.Response.OutputStream.Flush();
                    Stalled.Set();
                    Release.WaitOne();
                }
                context.Response.OutputStream.Write(content, half, content.Length - half);
            }
            context.Response.Close();
        }
        catch { }
    }
}
