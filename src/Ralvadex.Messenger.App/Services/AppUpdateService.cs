/*
 * Checks a JSON update manifest on the session's server and, when it reports a newer version code,
 * downloads and starts the installer. CheckAsync compares the manifest with version files beside
 * the executable and returns an Offer, UpToDate or Error result rather than throwing, except on
 * cancellation. WasDismissed and RememberDismiss share one small file that holds the last
 * dismissed remote version code. DownloadAndLaunchSetupAsync takes an offer from CheckAsync,
 * streams the file to a temp folder, rejects HTML content and a hash mismatch, and lets its
 * exceptions reach the caller.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.Core.Logging;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Offer is set only when Outcome is Offer, and ErrorMessage only when Outcome is Error; an
/// UpToDate result carries neither.
/// </summary>
public sealed class AppUpdateCheckResult
{
    public required AppUpdateCheckOutcome Outcome { get; init; }
    public AppUpdateOffer? Offer { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// CheckAsync rejects a manifest whose VersionCode is zero or less, or whose DownloadUrl is blank.
/// </summary>
public sealed class AppUpdateManifest
{
    [JsonPropertyName("version_code")]
    public int VersionCode { get; set; }

    [JsonPropertyName("version_name")]
    public string? VersionName { get; set; }

    [JsonPropertyName("min_supported_version_code")]
    public int? MinSupportedVersionCode { get; set; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; set; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
}

/// <summary>
/// The local codes are captured at check time. ForceUpdate is true when the local code is below the
/// manifest's minimum supported code.
/// </summary>
public sealed class AppUpdateOffer
{
    public required AppUpdateManifest Manifest { get; init; }
    public required int LocalVersionCode { get; init; }
    public required string LocalVersionName { get; init; }
    public bool ForceUpdate { get; init; }
}

/// <summary>
/// Проверка BFF-манифеста и скачивание официального Setup.exe.
/// </summary>
public sealed class AppUpdateService
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly IHttpClientFactory _httpFactory;
    private readonly SessionStore _session;

    public AppUpdateService(IHttpClientFactory httpFactory, SessionStore session)
    {
        _httpFactory = httpFactory;
        _session = session;
    }

    /// <summary>
    /// Returns 0 when VERSION_CODE is missing, unreadable or not an integer, so every valid
    /// manifest then counts as newer.
    /// </summary>
    public static int ReadLocalVersionCode()
    {
        try
        {
            var p = Path.Combine(AppContext.BaseDirectory, "VERSION_CODE");
            if (File.Exists(p) && int.TryParse(File.ReadAllText(p).Trim(), out var code))
                return code;
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Returns "?" when the VERSION file is missing, blank or unreadable.
    /// </summary>
    public static string ReadLocalVersionName()
    {
        try
        {
            var p = Path.Combine(AppContext.BaseDirectory, "VERSION");
            if (File.Exists(p))
            {
                var t = File.ReadAllText(p).Trim();
                if (!string.IsNullOrWhiteSpace(t))
                    return t;
            }
        }
        catch { }
        return "?";
    }

    public async Task<AppUpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var localCode = ReadLocalVersionCode();
        var localName = ReadLocalVersionName();
        try
        {
            // With no stored server address a fixed default host is used. Trimming the trailing
            // slash avoids a double slash once the path is appended.
            var baseUrl = (_session.State.BaseUrl ?? "https://dranelor.example/").TrimEnd('/');
            var url = $"{baseUrl}/bff/app-updates/windows.json";
            var client = _httpFactory.CreateClient("bff");
            using var resp = await client.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                AppLog.Warn("update", $"manifest HTTP {(int)resp.StatusCode}");
                return Err($"Не удалось проверить обновления (HTTP {(int)resp.StatusCode}).");
            }

            // A 200 response can still be an HTML page. Detecting it here gives a specific message
            // instead of a JSON parse exception.
            if (LooksLikeHtml(body))
            {
                AppLog.Warn("update", "manifest looks like HTML");
                return Err("Сервер вернул HTML вместо манифеста. Проверьте nginx /releases/ и /app-updates/.");
            }

            var manifest = JsonSerializer.Deserialize<AppUpdateManifest>(body, s_json);
            if (manifest is null || manifest.VersionCode <= 0)
                return Err("Некорректный манифест обновлений.");
            if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
                return Err("В манифесте нет download_url.");

            // Example: a minimum of 120 and a local code of 100 give true. The flag is computed
            // before the version comparison but is only used when an offer is returned.
            var forceUpdate = manifest.MinSupportedVersionCode is { } min && localCode < min;

            // An equal remote code counts as up to date, so only a strictly higher code produces
            // an offer.
            if (manifest.VersionCode <= localCode)
            {
                AppLog.Info("update", $"up to date local={localCode} remote={manifest.VersionCode}");
                return new AppUpdateCheckResult { Outcome = AppUpdateCheckOutcome.UpToDate };
            }

            AppLog.Info("update", $"offer local={localCode} remote={manifest.VersionCode} force={forceUpdate}");
            return new AppUpdateCheckResult
            {
                Outcome = AppUpdateCheckOutcome.Offer,
                Offer = new AppUpdateOffer
                {
                    Manifest = manifest,
                    LocalVersionCode = localCode,
                    LocalVersionName = localName,
                    ForceUpdate = forceUpdate,
                },
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller. Every other failure, including network errors and
            // malformed JSON, becomes an Error result that carries the exception message.
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn("update", "CheckAsync", ex);
            return Err(ex.Message);
        }
    }

    /// <summary>
    /// Only an exact match with the stored code counts, so dismissing one version does not hide a
    /// later one. Any read or parse failure means not dismissed.
    /// </summary>
    public bool WasDismissed(AppUpdateOffer offer)
    {
        try
        {
            var p = DismissPath();
            if (!File.Exists(p))
                return false;
            var raw = File.ReadAllText(p).Trim();
            return int.TryParse(raw, out var code) && code == offer.Manifest.VersionCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Overwrites the file with the offer's remote version code, creating the local folder first;
    /// failures are logged and swallowed.
    /// </summary>
    public void RememberDismiss(AppUpdateOffer offer)
    {
        try
        {
            Directory.CreateDirectory(AppIdentity.LocalRoot);
            File.WriteAllText(DismissPath(), offer.Manifest.VersionCode.ToString());
        }
        catch (Exception ex)
        {
            AppLog.Warn("update", "RememberDismiss", ex);
        }
    }

    /// <summary>Качает Setup.exe и запускает тихую установку; после успеха нужно закрыть приложение.</summary>
    public async Task DownloadAndLaunchSetupAsync(
        AppUpdateOffer offer,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // The null-forgiving operator relies on CheckAsync having rejected a blank DownloadUrl
        // before it built the offer.
        var url = offer.Manifest.DownloadUrl!.Trim();
        var client = _httpFactory.CreateClient("bff");
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // instead of being buffered whole. A non-success status throws.
        using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        var mediaType = resp.Content.Headers.ContentType?.MediaType ?? "";
        if (mediaType.Contains("html", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Сервер отдал HTML вместо установщика. Нужен прямой файл на https://dranelor.example/releases/…exe (nginx → BFF → Laravel public/releases/).");

        var dir = Path.Combine(Path.GetTempPath(), "renretor-update");
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, "RenreTor-Setup.exe");
        // A leftover installer from an earlier attempt is removed so that the download starts from
        // an empty file.
        if (File.Exists(dest))
            File.Delete(dest);

        // When ContentLength is null no intermediate progress is reported, only the final 1.
        var total = resp.Content.Headers.ContentLength;
        await using (var input = await resp.Content.ReadAsStreamAsync(ct))
        await using (var output = File.Create(dest))
        {
            var buffer = new byte[1024 * 80];
            long readTotal = 0;
            int n;
            while ((n = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                readTotal += n;
                // Example: 40,960 of 409,600 bytes reports 0.1. The clamp keeps the value within 0
                // to 1 if more bytes arrive than were announced.
                if (total is > 0)
                    progress?.Report(Math.Clamp(readTotal / (double)total.Value, 0, 1));
            }
        }

        // This second HTML check reads the file's first bytes, so it catches an HTML page that was
        // labelled with a non-HTML content type.
        await using (var check = File.OpenRead(dest))
        {
            var head = new byte[32];
            var read = await check.ReadAsync(head.AsMemory(0, head.Length), ct);
            var prefix = System.Text.Encoding.ASCII.GetString(head, 0, read).TrimStart().ToLowerInvariant();
            if (prefix.StartsWith("<!doctype") || prefix.StartsWith("<html"))
                throw new InvalidOperationException("Скачанный файл — HTML, не установщик. Проверьте раздачу /releases/ на сервере.");
        }

        // The hash check is skipped when the manifest has no sha256. The comparison ignores case,
        // so upper- and lower-case hex both match.
        var expected = offer.Manifest.Sha256?.Trim();
        if (!string.IsNullOrWhiteSpace(expected))
        {
            await using var hashStream = File.OpenRead(dest);
            var hash = await SHA256.HashDataAsync(hashStream, ct);
            var actual = Convert.ToHexString(hash).ToLowerInvariant();
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Контрольная сумма SHA-256 не совпала. Обновление отменено.");
        }

        progress?.Report(1);
        // Shell execution starts the installer as a separate process with quiet-install switches.
        // This method does not close the application itself.
        Process.Start(new ProcessStartInfo
        {
            FileName = dest,
            Arguments = "/SILENT /CLOSEAPPLICATIONS /NORESTART",
            UseShellExecute = true,
        });
        AppLog.Info("update", $"launched setup {dest}");
    }

    private static string DismissPath() =>
        AppIdentity.Combine("update-dismissed-version-code.txt");

    private static bool LooksLikeHtml(string body)
    {
        var t = body.TrimStart();
        return t.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
               || t.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
    }

    private static AppUpdateCheckResult Err(string message) =>
        new() { Outcome = AppUpdateCheckOutcome.Error, ErrorMessage = message };
}
