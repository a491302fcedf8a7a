/*
 * Writes monitor messages to a text file per month under the setup log folder, or the temp folder
 * when the install root is missing. Interventions and errors also go to the Windows Application
 * event log. File appends are serialized by a lock, and failures to write the file or the event
 * log are swallowed so logging never stops the monitoring loop. Registering the event source needs
 * extra rights. If EnsureEventSource fails, later event log writes just fail quietly.
 */
using System.Diagnostics;
using System.IO;

namespace Lanvonex.Setup.Engine.Monitor;

/// <summary>Her kayıt aylık günlük dosyasına (monitor-YYYY-AA.log) düşer; olay günlüğüne
/// YALNIZ müdahale/hata anlarında yazılır. Olay kaynağı yoksa olay günlüğü denemesi sessizce geçilir.</summary>
public sealed class MonitorLog
{
    private readonly string Dir_;
    private readonly object Gate_ = new();

    public MonitorLog(SetupPaths Paths)
    {
        // Kurulu kök yoksa TEMP'e yazılır.
        Dir_ = Directory.Exists(Paths.Root) ? Paths.Log : System.IO.Path.GetTempPath();
        Directory.CreateDirectory(Dir_);
    }

    // Ay başına yeni dosya: ad her kayıtta o anın ayından kurulur.
    private string Path_ => System.IO.Path.Combine(Dir_, $"monitor-{DateTime.Now:yyyy-MM}.log");

    public void Info(string Message) => Write("", Message, null);

    /// <summary>
    /// An attached exception adds only its type name and message, not its stack trace.
    /// </summary>
    public void Error(string Message, Exception? Exception = null) =>
        Write("HATA: ", Exception is null ? Message : $"{Message} — {Exception.GetType().Name}: {Exception.Message}", EventLogEntryType.Error);

    /// <summary>Yalnız müdahale anları olay günlüğüne de düşer.</summary>
    public void Intervention(string Message) => Write("MÜDAHALE: ", Message, EventLogEntryType.Warning);

    /// <summary>Olay kaynağını oluşturur; yetki yoksa sessizce geçer.</summary>
    public static void EnsureEventSource()
    {
        try
        {
            if (!EventLog.SourceExists(MonitorService.EventSource))
            {
                EventLog.CreateEventSource(MonitorService.EventSource, "Application");
            }
        }
        catch (Exception)
        {
        }
    }

    private void Write(string Prefix, string Message, EventLogEntryType? EventType)
    {
        lock (Gate_)
        {
            try
            {
                // Each line gets a local timestamp, and Path_ is evaluated here, so the first
                // write in a new month starts a new file.
                File.AppendAllText(Path_, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Prefix}{Message}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // Günlük kilit altındaysa izleme döngüsü ölmemeli.
            }
        }

        // This runs after the lock is released, so event log calls do not hold up other file
        // writers.
        if (EventType is { } E)
        {
            try
            {
                // Event ID 1001 marks interventions (Warning) and 1002 marks errors; the event
                // entry gets the message without its prefix.
                EventLog.WriteEntry(MonitorService.EventSource, Message, E, E == EventLogEntryType.Warning ? 1001 : 1002);
            }
            catch (Exception)
            {
                // Source yoksa (yetkisiz) sessizce geç — asıl günlük zaten yazıldı.
            }
        }
    }
}
