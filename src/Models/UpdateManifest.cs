/*
 * Shape of the update manifest; UpdateManager reads it with web JSON defaults, so lowercase keys
 * such as "version" still fill these properties.
 */
namespace LiveCursor.Models;

/// <summary>
/// 更新清单（UpdateUrl 返回的 JSON）
/// </summary>
public class UpdateManifest
{
    public string Version { get; set; } = "";
    public List<string> Notes { get; set; } = [];
    public bool Forced { get; set; }
    public string DownloadUrl { get; set; } = "";
    /// <summary>
    /// Hex digest of the package, compared after trimming and without regard to letter case.
    /// </summary>
    public string Sha256 { get; set; } = "";
}
