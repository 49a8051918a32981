using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Resources;

namespace Licensing;

/// <summary>
/// Opens trusted links in the system browser, and finds and installs the latest release.
/// </summary>
internal sealed class UpdateChecker
{
    private static readonly Uri FeedUri = new("http://updates.example/latest.json");
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Only a link that the banner rules trust is handed to the shell.
    /// </summary>
    public bool OpenInBrowser(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !BannerVerifier.IsTrustedUri(url)) return false;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        return true;
    }

    /// <summary>
    /// The link is the element itself when it is a string, else its url property.
    /// </summary>
    public bool OpenUrlFromElement(JsonElement element) =>
        OpenInBrowser(element.ValueKind == JsonValueKind.String ? element.GetString() ?? ""
            : element.ValueKind == JsonValueKind.Object && element.TryGetProperty("url", out JsonElement url) ? url.GetString() ?? "" : "");

    public async Task<object> FetchLatestReleaseAsync()
    {
        (string version, string installerUrl) = await ReadLatestAsync();
        return new { version, installerUrl, newer = IsNewer(version) };
    }

    /// <summary>
    /// Downloads the installer of a newer release into the downloads folder and starts it.
    /// </summary>
    public async Task<object> InstallUpdateAsync()
    {
        (string version, string installerUrl) = await ReadLatestAsync();
        if (!IsNewer(version)) return new { started = false, version };
        byte[] installer = await httpClient.GetByteArrayAsync(installerUrl);
        string path = Path.Combine(AppPaths.DownloadsDirectory, Path.GetFileName(new Uri(installerUrl).AbsolutePath));
        AtomicFile.WriteVerified(path, installer, written => written.AsSpan().SequenceEqual(installer));
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        return new { started = true, version, path };
    }

    private async Task<(string version, string installerUrl)> ReadLatestAsync()
    {
        JsonElement release = await httpClient.GetFromJsonAsync<JsonElement>(FeedUri);
        return (release.GetProperty("version").GetString()!, release.GetProperty("installerUrl").GetString()!);
    }

    private static bool IsNewer(string version) => Version.Parse(version) > Version.Parse(StringTable.GetString64());
}
