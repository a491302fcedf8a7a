/*
 * Talks to the release server over HTTP: it reads the version manifest, checks an install code and
 * streams the package to a temp folder, then checks its sha256. PayloadCommon holds the format and
 * hash checks shared with the demo engine. The code travels in the same header for both the code
 * check and the download. FetchAsync needs a manifest from GetManifestAsync, since the file name,
 * size and hash come from it.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvonex.Setup.Engine.Payload;

/// <summary>v1/surum yanıtı.</summary>
internal sealed class ManifestJson
{
    /// <summary>
    /// The JSON names map onto these properties. An absent sha256 leaves Sha256 null.
    /// </summary>
    [JsonPropertyName("surum")] public string Surum { get; set; } = "";
    [JsonPropertyName("dosya")] public string Dosya { get; set; } = "";
    [JsonPropertyName("boyut")] public long Boyut { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }

    /// <summary>
    /// Version.Parse throws FormatException on an empty or malformed surum.
    /// </summary>
    public PayloadManifest ToManifest() => new PayloadManifest(Version.Parse(Surum), Dosya, Boyut, Sha256);
}

/// <summary>Kod biçimi ve paket bütünlüğü denetimi.</summary>
internal static class PayloadCommon
{
    /// <summary>
    /// Shared options that match JSON names regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Yalnız biçim denetimi: 20 karakter, "LANVONEX-" öneki, 15. karakter '-'.</summary>
    public static bool LooksLikeCode(string Code)
        => Code.Length == 20 && Code.StartsWith("LANVONEX-", StringComparison.OrdinalIgnoreCase) && Code[14] == '-';

    /// <summary>
    /// LooksLikeCode checks only the length of 20, the prefix and a dash at index 14.
    /// "LANVONEX-ABCDE-12345" passes; "LANVONEX-ABCDE12345" has 19 characters and fails.
    /// </summary>
    public static CodeCheck FormatOnly(string Code)
        => LooksLikeCode(Code)
            ? new CodeCheck(true)
            : new CodeCheck(false, "Kod LANVONEX-XXXXX-XXXXX biçiminde olmalı.");

    /// <summary>Boş dizgi denetlenmez.</summary>
    public static async Task VerifySha256Async(string FilePath, string Expected, CancellationToken Cancellation)
    {
        // Null also returns here, so a manifest without sha256 skips the check.
        if (string.IsNullOrEmpty(Expected))
        {
            return;
        }

        await using FileStream Stream = File.OpenRead(FilePath);
        // Convert.ToHexString gives uppercase. The case-insensitive comparison lets a lowercase
        // manifest hash match.
        var Actual = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(Stream, Cancellation));
        if (!Actual.Equals(Expected, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Paket bütünlük denetiminden geçmedi (sha256 uyuşmuyor). İndirme bozulmuş olabilir; yeniden deneyin.");
        }
    }
}

/// <summary>Canlı paket kaynağı (GET v1/surum · GET v1/kod · GET v1/paket/{dosya}).
/// Kurulum kodu X-Kurulum-Kodu başlığıyla gider.</summary>
public sealed class OnlinePayloadSource : IPayloadSource
{
    /// <summary>
    /// Used when the constructor gets no address. Request paths are relative to it.
    /// </summary>
    public static readonly Uri DefaultBase = new("https://surum.example/");

    private readonly HttpClient Http_;
    private readonly SetupLog Log_;

    public OnlinePayloadSource(SetupLog Log, Uri? BaseAddress = null)
    {
        Log_ = Log;
        // This long limit keeps large downloads from being cut off. The manifest request sets its
        // own ten-second limit.
        Http_ = new HttpClient { BaseAddress = BaseAddress ?? DefaultBase, Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>Sürüm bilgisi 10 sn zaman aşımıyla alınır; ulaşılamazsa null döner.</summary>
    public async Task<PayloadManifest?> GetManifestAsync(CancellationToken Cancellation)
    {
        try
        {
            // The linked source ends on the caller's cancel or after 10 s, whichever comes first.
            // When either surfaces as TaskCanceledException, the filter below returns null, just
            // as for a network failure.
            using var Short = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
            Short.CancelAfter(TimeSpan.FromSeconds(10));
            var manifest = await Http_.GetFromJsonAsync<ManifestJson>("v1/surum", PayloadCommon.Json, Short.Token);
            // A JSON body of null gives a null manifest, not an exception.
            return manifest?.ToManifest();
        }
        catch (Exception Exception) when (Exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            Log_.Error("surum.example'a ulaşılamadı", Exception);
            return null;
        }
    }

    /// <summary>Biçim ön-elemesi + canlı sınama: 200 → geçerli, 401/403/404 → tanınmadı.</summary>
    public async Task<CodeCheck> ValidateCodeAsync(string Code, CancellationToken Cancellation)
    {
        // A code in the wrong form never reaches the network, and the caller gets the format
        // message.
        if (!PayloadCommon.LooksLikeCode(Code))
        {
            return PayloadCommon.FormatOnly(Code);
        }

        try
        {
            using var Request = new HttpRequestMessage(HttpMethod.Get, "v1/kod");
            // The code goes in a header, not in the URL.
            Request.Headers.Add("X-Kurulum-Kodu", Code);
            using var Response = await Http_.SendAsync(Request, Cancellation);

            // OK means valid; 401, 403 and 404 mean not recognised. Any other status, such as 500,
            // is reported with its number, "sunucu 500".
            return Response.StatusCode switch
            {
                HttpStatusCode.OK => new CodeCheck(true),
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound =>
                    new CodeCheck(false, "Bu kod tanınmadı. Portal hesabınızdaki güncel kodu girin."),
                var Other => new CodeCheck(false, $"Kod doğrulanamadı (sunucu {(int)Other}). Biraz sonra yeniden deneyin."),
            };
        }
        catch (HttpRequestException Exception)
        {
            // Only network failures are caught here. A cancellation propagates to the caller.
            Log_.Error("Kod doğrulama isteği başarısız", Exception);
            return new CodeCheck(false, "surum.example'a ulaşılamadı; kod doğrulanamadı.");
        }
    }

    /// <summary>Paketi geçici dizine indirir, ilerlemeyi bildirir ve sha256 ile denetler.</summary>
    public async Task<string> FetchAsync(PayloadManifest Manifest, string Code, IProgress<(long Received, long Total)> Progress, CancellationToken Cancellation)
    {
        var BaseDir = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "TormeRia"));
        var Target = Path.GetFullPath(Path.Combine(BaseDir, Manifest.FileName));
        // The separator is appended so a sibling folder whose name starts with BaseDir's name
        // fails too. "../../kacak.zip" resolves outside BaseDir and throws before any request is
        // sent.
        if (!Target.StartsWith(BaseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Paket dosya adı geçersiz.");
        }

        // The file name may hold subfolders inside BaseDir, and they are created here.
        Directory.CreateDirectory(Path.GetDirectoryName(Target)!);

        using var Request = new HttpRequestMessage(HttpMethod.Get, "v1/paket/" + Manifest.FileName);
        Request.Headers.Add("X-Kurulum-Kodu", Code);
        Request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/zip"));

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // instead of being buffered whole.
        var Response = await Http_.SendAsync(Request, HttpCompletionOption.ResponseHeadersRead, Cancellation);
        using (Response)
        {
            // A non-success status throws HttpRequestException, which propagates out of
            // FetchAsync.
            Response.EnsureSuccessStatusCode();

            // Without a Content-Length header, the manifest's size serves as the total.
            var Total = Response.Content.Headers.ContentLength ?? Manifest.Size;
            var Source = await Response.Content.ReadAsStreamAsync(Cancellation);
            await using (Source)
            {
                // File.Create overwrites any earlier file at the same path.
                var File_ = File.Create(Target);
                await using (File_)
                {
                    var Buffer = new byte[256 * 1024];
                    long Done = 0;
                    int Read;

                    // Progress is reported after each chunk. The last report is always (all bytes
                    // written, Total).
                    while ((Read = await Source.ReadAsync(Buffer, Cancellation)) > 0)
                    {
                        await File_.WriteAsync(Buffer.AsMemory(0, Read), Cancellation);
                        Done += Read;
                        Progress.Report((Done, Total));
                    }

                    // The file is closed first so the hash reads every written byte from a fresh
                    // handle. Disposing it again at the end of the block is allowed.
                    await File_.FlushAsync(Cancellation);
                    File_.Close();

                    // sha256 boşsa denetim atlanır.
                    await PayloadCommon.VerifySha256Async(Target, Manifest.Sha256, Cancellation);

                    // Integer division rounds down, so a 600,000-byte package logs 0 MB.
                    Log_.Info($"Paket indirildi: {Target} ({Done / 1024 / 1024} MB)");
                    return Target;
                }
            }
        }
    }
}
