/*
 * Checks for, downloads and launches updates. CheckForUpdateAsync fetches the manifest from the
 * configured URL and compares its version with the assembly's three-part version, turning every
 * failure into an error result. DownloadUpdateAsync streams the package into a temp folder while
 * hashing it, and keeps the file only when the SHA-256 matches the manifest; otherwise it deletes
 * the file and returns null. Every await uses ConfigureAwait(false) so a caller blocking on the UI
 * thread does not deadlock.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using LiveCursor.Models;

namespace LiveCursor.Services;

/// <summary>
/// When Success is false, UpdateAvailable is false, Manifest is null and Error holds the reason.
/// </summary>
public record UpdateCheckResult(bool Success, bool UpdateAvailable, UpdateManifest? Manifest, string? Error);

/// <summary>
/// 更新管理：读取 UpdateUrl 的清单 → 下载更新包（进度 + SHA-256 校验）→ 启动安装包
/// 所有 await 都不回到调用线程：App 在 UI 线程上同步等待 --debug-check-update 的检查与下载
/// </summary>
public class UpdateManager
{
    /// <summary>
    /// One shared client for all requests; the 30-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults make property matching case-insensitive, so camelCase manifest keys bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ConfigManager _config;

    public UpdateManager(ConfigManager config) => _config = config;

    /// <summary>
    /// Three parts, for example "1.2.3"; falls back to "0.0.0" when the assembly has no version.
    /// </summary>
    public string CurrentVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// 不抛出：任何失败都以 Success=false 与可读的 Error 返回
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        var url = _config.Current.UpdateUrl;
        // Empty or whitespace-only URLs fail before any network access.
        if (string.IsNullOrWhiteSpace(url))
            return new(false, false, null, "未设置更新地址");

        try
        {
            using var response = await Http.GetAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new(false, false, null, $"服务器返回 {(int)response.StatusCode} {response.ReasonPhrase}");

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
            // A manifest without a version leaves Version as "", which TryParse rejects.
            if (manifest is null || !Version.TryParse(manifest.Version, out var latest))
                return new(false, false, null, "更新清单格式无效");

            // Version compares numerically part by part, so "1.10.0" counts as newer than "1.9.0".
            return new(true, latest > Version.Parse(CurrentVersion), manifest, null);
        }
        catch (Exception ex)
        {
            return new(false, false, null, ex.Message);
        }
    }

    /// <summary>
    /// 下载到临时目录并校验 SHA-256，返回文件路径；失败或校验不符返回 null 并删除文件
    /// </summary>
    public async Task<string?> DownloadUpdateAsync(UpdateManifest manifest, IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        string? path = null;
        bool verified = false;
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "LiveCursorUpdate");
            Directory.CreateDirectory(dir);
            // The file name is the last segment of the URL path, for example
            // ".../pkg/right-setup.exe" gives "right-setup.exe"; File.Create later overwrites any
            // existing file of that name.
            path = Path.Combine(dir, Path.GetFileName(new Uri(manifest.DownloadUrl).LocalPath));

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory.
            using var response = await Http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            // A non-success status throws, which the catch turns into null.
            response.EnsureSuccessStatusCode();
            // Null when the server sends no Content-Length; percentages are then skipped.
            long? total = response.Content.Headers.ContentLength;

            // The hash is built from the same chunks as they are written, so the file is never
            // read back.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var file = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                progress?.Report(0);
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    // Integer percent, for example 150000 of 300000 bytes gives 50; total > 0 is
                    // false when total is null.
                    if (total > 0) progress?.Report((int)(done * 100 / total.Value));
                }
            }

            // ToHexString yields uppercase, so the manifest's hash may be in either case.
            verified = Convert.ToHexString(sha.GetHashAndReset())
                .Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            // Returning here still runs the finally block, which deletes the unverified file.
            if (!verified) return null;
            // Reported even without a Content-Length, so a successful download always ends at 100.
            progress?.Report(100);
            return path;
        }
        catch
        {
            // Cancellation, network, URL and IO errors all end here.
            return null;
        }
        finally
        {
            // verified is set only after a matching hash, so every other exit path removes
            // whatever was written.
            if (!verified && path is not null)
            {
                try { File.Delete(path); } catch { }
            }
        }
    }

    /// <summary>
    /// 启动下载好的安装包；调用方随后退出程序
    /// </summary>
    public void ApplyUpdate(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
