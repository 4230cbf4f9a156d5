namespace KeyFloat.Win.Services;

using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record UpdateCheckResult(Version LatestVersion, Uri DownloadUri, bool IsUpdateAvailable);

public sealed class UpdateService
{
    public const string ReleaseManifestAddress = "https://keyfloat.app/releases/windows/latest.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Uri _manifestUri;

    public UpdateService(string manifestAddress = ReleaseManifestAddress)
    {
        _manifestUri = new Uri(manifestAddress, UriKind.Absolute);
    }

    public Version CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version!;

    public async Task<UpdateCheckResult> CheckAsync()
    {
        var json = await Http.GetStringAsync(_manifestUri);
        ReleaseManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ReleaseManifest>(json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The release manifest is not valid JSON.", exception);
        }

        if (!Version.TryParse(manifest?.Version, out var latest))
        {
            throw new InvalidDataException("The release manifest has no usable version.");
        }

        var download = new Uri(manifest!.DownloadUrl ?? "", UriKind.Absolute);
        if (download.Scheme != Uri.UriSchemeHttps && download.Scheme != Uri.UriSchemeHttp)
        {
            throw new UriFormatException("The download address is not a web address.");
        }

        return new UpdateCheckResult(latest, download, latest > CurrentVersion);
    }

    public void OpenDownload(Uri downloadUri)
    {
        using var process = Process.Start(new ProcessStartInfo(downloadUri.AbsoluteUri) { UseShellExecute = true });
    }

    private sealed class ReleaseManifest
    {
        [JsonPropertyName("version")]
        public string? Version { get; init; }

        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; init; }
    }
}
