/*
 * Monitor thresholds read from the setup config JSON under short property names; any value left
 * out keeps the default set here.
 */
using System.Text.Json.Serialization;

namespace Lanvonex.Setup.Engine.Monitor;

/// <summary>İzleme eşikleri. Varsayılanlar: ardışık 3 hata ⇒ yeniden başlatma; saatte en çok 5;
/// aşılırsa vazgeçilir (bildirilir).</summary>
public sealed class MonitorSettings
{
    [JsonPropertyName("saglikEsik")] public int HealthFailureThreshold { get; set; } = 3;
    [JsonPropertyName("workerEskiDk")] public int WorkerStaleMinutes { get; set; } = 5;
    [JsonPropertyName("saatlikUstSinir")] public int MaxRestartsPerHour { get; set; } = 5;
    /// <summary>
    /// Seconds between ticks. At the default 30, three failures in a row span about one minute.
    /// </summary>
    [JsonPropertyName("aralikSn")] public int IntervalSeconds { get; set; } = 30;
}
