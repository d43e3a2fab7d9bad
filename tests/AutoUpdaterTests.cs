/*
 * Tests AutoUpdater against a local HttpListener. The listener answers /update.json with a
 * descriptor for version 1.10.0 and a chosen SHA-256, answers every other path with a fixed body,
 * and counts every request. The updater claims version 1.9.0, so 1.10.0 is newer only if the parts
 * are compared as numbers (10 > 9), not as text. The cases cover a matching hash, a wrong or empty
 * hash, and a disabled updater or an empty URL.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace QuavaRo.NfcBridge.Tests;

public class AutoUpdaterTests
{
    private const string Host = "http://127.0.0.1:47392/";
    private static readonly byte[] NewExe = Encoding.UTF8.GetBytes("new bridge");
    // AutoUpdater puts the download beside the running process's main module.
    private static readonly string Download =
        Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!, "update_1.10.0.exe");
    /// <summary>
    /// xUnit creates a new instance for each test, so the count starts at 0 in every test.
    /// </summary>
    private int _requests;

    /// <summary>Serves a descriptor of version 1.10.0 with the given SHA-256, and its download.</summary>
    private HttpListener Serve(string sha256)
    {
        HttpListener listener = new();
        listener.Prefixes.Add(Host);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // The count is raised before the response is sent, so it is already up to date
                // when the client gets the answer.
                Interlocked.Increment(ref _requests);
                byte[] body = context.Request.Url!.AbsolutePath == "/update.json"
                    ? Encoding.UTF8.GetBytes($"{{\"version\":\"1.10.0\",\"downloadUrl\":\"{Host}bridge.exe\",\"sha256\":\"{sha256}\"}}")
                    : NewExe;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
        });
        return listener;
    }

    private static Task<bool> CheckAsync(bool enabled, string url) =>
        new AutoUpdater(new BridgeSettings { AutoUpdateEnabled = enabled, AutoUpdateUrl = url }, "1.9.0").CheckAndApplyAsync();

    [Fact]
    public async Task NewerVersionByVersionOrderIsDownloaded()
    {
        using SHA256 sha = SHA256.Create();
        using HttpListener host = Serve(BitConverter.ToString(sha.ComputeHash(NewExe)).Replace("-", ""));
        try
        {
            await CheckAsync(true, Host + "update.json");
            Assert.Equal(NewExe, File.ReadAllBytes(Download));
        }
        finally
        {
            // File.Delete does nothing for a missing file, so this cleanup works whether or not
            // update.bat was written.
            File.Delete(Download);
            File.Delete(Path.Combine(Path.GetDirectoryName(Download)!, "update.bat"));
        }
    }

    /// <summary>
    /// "00" fetches the descriptor and the download (2 requests) and then fails the check. An empty
    /// hash stops after the descriptor (1 request).
    /// </summary>
    [Theory]
    [InlineData("00", 2)]
    [InlineData("", 1)] // without a hash nothing is downloaded
    public async Task Sha256MismatchOrMissingReturnsFalseAndLeavesNoFile(string sha256, int requests)
    {
        using HttpListener host = Serve(sha256);
        Assert.False(await CheckAsync(true, Host + "update.json"));
        Assert.Equal(requests, _requests);
        Assert.False(File.Exists(Download));
    }

    [Fact]
    public async Task DisabledOrWithoutUrlAsksNothing()
    {
        using HttpListener host = Serve("");
        // Both calls must return false without a single request reaching the listener.
        Assert.False(await CheckAsync(false, Host + "update.json"));
        Assert.False(await CheckAsync(true, ""));
        Assert.Equal(0, _requests);
    }
}
