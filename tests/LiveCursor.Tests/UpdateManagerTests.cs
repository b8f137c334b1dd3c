/*
 * Tests UpdateManager against a local HttpListener on a free loopback port. A route table maps
 * each path to a status and a body, and any unlisted path gets a 404 with an empty body. Tests
 * point UpdateUrl or DownloadUrl at the listener to exercise manifest checks, failures, progress
 * and hash verification.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LiveCursor.Models;
using LiveCursor.Services;

namespace LiveCursor.Tests;

/// <summary>
/// 本机 127.0.0.1 上的 HttpListener 提供清单与更新包，UpdateUrl 指向它
/// </summary>
public class UpdateManagerTests : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by absolute path without the query; filled before each request is made.
    /// </summary>
    private readonly Dictionary<string, (int Status, byte[] Body)> _routes = [];
    private readonly string _baseUrl;
    private readonly ConfigManager _config = new();
    private readonly UpdateManager _updater;

    public UpdateManagerTests()
    {
        // Binding to port 0 lets the OS pick a free port, which the listener then takes over.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _baseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // Fire-and-forget serving loop, ended when Dispose closes the listener.
        _ = ServeAsync();
        _updater = new UpdateManager(_config);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once the listener closes, GetContextAsync throws and the loop returns.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var (status, body) = _routes.TryGetValue(context.Request.Url!.AbsolutePath, out var route) ? route : (404, []);
            context.Response.StatusCode = status;
            // Content-Length is set so the downloader knows the total and can report percentages.
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Helper for text routes, encoded as UTF-8.
    /// </summary>
    private void Serve(string path, string body, int status = 200) => _routes[path] = (status, Encoding.UTF8.GetBytes(body));

    [Fact]
    public async Task Check_NewerVersionIsAvailableWithNotes_SameVersionIsNot()
    {
        // Lowercase keys bind because UpdateManager reads with web defaults.
        Serve("/new.json", """{ "version": "99.0.0", "notes": ["修复", "改进"], "forced": true }""");
        // The $$ raw string keeps single braces literal; serving the current version means no
        // update is available.
        Serve("/same.json", $$"""{ "version": "{{_updater.CurrentVersion}}" }""");

        _config.Current.UpdateUrl = _baseUrl + "new.json";
        var newer = await _updater.CheckForUpdateAsync();
        Assert.True(newer.Success);
        Assert.True(newer.UpdateAvailable);
        Assert.Equal(["修复", "改进"], newer.Manifest!.Notes);
        Assert.True(newer.Manifest.Forced);

        _config.Current.UpdateUrl = _baseUrl + "same.json";
        var same = await _updater.CheckForUpdateAsync();
        Assert.True(same.Success);
        Assert.False(same.UpdateAvailable);
    }

    [Theory]
    [InlineData("missing.json")]
    [InlineData("html")]
    [InlineData("noversion.json")]
    [InlineData("")]
    public async Task Check_Failures_GiveSuccessFalseWithError(string path)
    {
        // Per case: "missing.json" has no route and gets a 404, "html" fails to parse as JSON,
        // "noversion.json" leaves Version empty, and "" fails before any request.
        Serve("/html", "<html>not a manifest</html>");
        Serve("/noversion.json", """{ "notes": [] }""");
        _config.Current.UpdateUrl = path.Length == 0 ? "" : _baseUrl + path;

        var result = await _updater.CheckForUpdateAsync();

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
    }

    private sealed class ProgressRecorder : IProgress<int>
    {
        /// <summary>
        /// Keeps every reported value in order.
        /// </summary>
        public List<int> Values { get; } = [];
        public void Report(int value) => Values.Add(value);
    }

    [Fact]
    public async Task Download_RightHash_ReturnsTheServedFileWithProgressTo100()
    {
        // 300,000 bytes need at least four 81,920-byte reads, so besides the leading 0 and the
        // final 100 there are intermediate values.
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        _routes["/pkg/right-setup.exe"] = (200, bytes);
        var manifest = new UpdateManifest
        {
            Version = "99.0.0",
            DownloadUrl = _baseUrl + "pkg/right-setup.exe",
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
        };
        var progress = new ProgressRecorder();

        var path = await _updater.DownloadUpdateAsync(manifest, progress);

        Assert.NotNull(path);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        Assert.Equal(100, progress.Values[^1]);
        Assert.True(progress.Values.Count > 2);
        // Removes the verified file, which the updater keeps.
        File.Delete(path);
    }

    [Fact]
    public async Task Download_WrongHashOrMissingPackage_ReturnsNullAndLeavesNoFile()
    {
        _routes["/pkg/wrong-setup.exe"] = (200, RandomNumberGenerator.GetBytes(1000));
        var wrongHash = new UpdateManifest { DownloadUrl = _baseUrl + "pkg/wrong-setup.exe", Sha256 = new string('0', 64) };
        var missing = new UpdateManifest { DownloadUrl = _baseUrl + "pkg/missing-setup.exe", Sha256 = new string('0', 64) };

        Assert.Null(await _updater.DownloadUpdateAsync(wrongHash));
        // The 404 makes EnsureSuccessStatusCode throw, so the result is null.
        Assert.Null(await _updater.DownloadUpdateAsync(missing));

        var dir = Path.Combine(Path.GetTempPath(), "LiveCursorUpdate");
        // The file with the wrong hash must have been deleted, and the missing package must never
        // have been created.
        Assert.False(File.Exists(Path.Combine(dir, "wrong-setup.exe")));
        Assert.False(File.Exists(Path.Combine(dir, "missing-setup.exe")));
    }
}
