/*
 * Runs as a Windows service, or in console mode when started interactively. Every IntervalSeconds
 * it probes the web server's health endpoint and checks the LanvonexWorker service, restarting
 * either when its watcher says so. LoopAsync resolves the install root and settings once. Each
 * tick it then reloads the setup config, builds a hosting driver for the current mode and feeds
 * the results to HealthWatch and WorkerWatch. These watchers keep the failure and restart-rate
 * state across ticks.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.ServiceProcess;
using Lanvonex.Setup.Engine.Hosting;

namespace Lanvonex.Setup.Engine.Monitor;

/// <summary>LanvonexMonitor — web sunucusunu ve LanvonexWorker servisini gözetleyen Windows servisi.
/// Sessiz çalışır; müdahaleler ayrı günlüğe ve olay günlüğüne yazılır.</summary>
public sealed class MonitorService : ServiceBase
{
    public const string ServiceName_ = "LanvonexMonitor";
    public const string EventSource = "LanvonexMonitor";

    private Task? Loop_;
    private readonly CancellationTokenSource Stop_ = new();

    public MonitorService()
    {
        ServiceName = ServiceName_;
        CanStop = true;
        CanShutdown = true;
    }

    /// <summary>
    /// In an interactive session the loop runs directly until Ctrl+C. Otherwise the service control
    /// manager hosts the service, and Run blocks until it stops.
    /// </summary>
    public static int RunFromCommandLine()
    {
        if (Environment.UserInteractive)
        {
            Console.WriteLine("LanvonexMonitor konsol kipi — Ctrl+C ile çıkın.");
            using var Service = new MonitorService();
            using var Cts = new CancellationTokenSource();
            // Setting Cancel keeps the process alive, so the loop can leave its delay and write
            // its stop message.
            Console.CancelKeyPress += (_, E) => { E.Cancel = true; Cts.Cancel(); };
            Service.LoopAsync(Cts.Token).GetAwaiter().GetResult();
            return 0;
        }

        ServiceBase.Run(new MonitorService());
        return 0;
    }

    protected override void OnStart(string[] Args)
    {
        // The loop runs on a pool thread so OnStart returns promptly to the service control
        // manager.
        Loop_ = Task.Run(() => LoopAsync(Stop_.Token));
    }

    protected override void OnStop()
    {
        Stop_.Cancel();
        // OnStop waits at most 10 seconds and then returns even if the loop is still inside a
        // tick.
        Loop_?.Wait(TimeSpan.FromSeconds(10));
    }

    protected override void OnShutdown() => OnStop();

    private async Task LoopAsync(CancellationToken Cancellation)
    {
        var Paths = SetupPaths.Default;
        // Config is null when no setup config is found; the default root and default settings are
        // then used.
        var Config = SetupConfig.Load(Paths);

        // Kurulum başka bir köke yapıldıysa o kök kullanılır.
        if (Config is not null && Directory.Exists(Config.Folder))
        {
            Paths = new SetupPaths(Config.Folder);
        }

        var Log = new MonitorLog(Paths);
        // Settings and both watchers are built only once, so changed thresholds apply after a
        // service restart, while the rest of the config is reloaded every tick.
        var Settings = Config?.Monitor ?? new MonitorSettings();
        var SetupLog_ = new SetupLog(Paths);
        var Runner = new ProcessRunner(SetupLog_);
        var Services = new ServiceControl(SetupLog_, Runner);
        var Health = new HealthWatch(Settings);
        var Worker = new WorkerWatch(Settings);

        Log.Info($"LanvonexMonitor başladı — kök {Paths.Root}, kip {Config?.Mode.ToString() ?? "kurulum.json yok"}, aralık {Settings.IntervalSeconds} sn");

        using var Handler = new HttpClientHandler
        {
            // Yerel sunucunun kendinden imzalı sertifikası yalnız localhost için kabul edilir.
            ServerCertificateCustomValidationCallback = (Request, _, _, Errors) =>
                Errors == SslPolicyErrors.None || Request.RequestUri is { IsLoopback: true },
        };
        // A single client serves the whole loop, and its 10-second timeout bounds each health
        // probe.
        using var Http = new HttpClient(Handler) { Timeout = TimeSpan.FromSeconds(10) };

        while (!Cancellation.IsCancellationRequested)
        {
            try
            {
                Config = SetupConfig.Load(Paths);
                // The web server is watched only when both a config and the server DLL are
                // present; the worker check below runs either way.
                if (Config is not null && File.Exists(Paths.ServerDll))
                {
                    // The driver is rebuilt every tick, so a hosting-mode change in the config
                    // takes effect on the next tick.
                    IHostingDriver Driver = Config.Mode == HostingMode.Iis
                        ? new IisDriver(Paths, Config, new IisAdmin(Runner), new WindowsFeatures(Runner), new HostingBundleInstaller(Runner, SetupLog_), new CertificateStore(Runner, SetupLog_), Runner, SetupLog_)
                        : new WindowsServiceDriver(Services);

                    await TickWebAsync(Config, Driver, Health, Http, Log, Cancellation);
                }

                TickWorker(Paths, Services, Worker, Log);
            }
            catch (Exception Exception) when (Exception is not OperationCanceledException)
            {
                Log.Error("İzleme tiki hata verdi", Exception);
            }

            try
            {
                // A cancelled delay is swallowed, so the while condition ends the loop and the
                // stop message is logged.
                await Task.Delay(TimeSpan.FromSeconds(Settings.IntervalSeconds), Cancellation);
            }
            catch (OperationCanceledException)
            {
            }
        }

        Log.Info("LanvonexMonitor durdu.");
    }

    private static async Task TickWebAsync(SetupConfig Config, IHostingDriver Driver, HealthWatch Health, HttpClient Http, MonitorLog Log, CancellationToken Cancellation)
    {
        var Url = RealSetupEngine.Address(Config) + "/saglik";

        var Healthy = false;
        try
        {
            var Body = await Http.GetStringAsync(Url, Cancellation);
            // Only a body that trims to exactly "ok" counts as healthy. A non-success status makes
            // GetStringAsync throw, which is also a failure.
            Healthy = Body.Trim() == "ok";
        }
        catch (Exception Exception) when (Exception is HttpRequestException or TaskCanceledException)
        {
            Healthy = false;
        }

        switch (Health.Tick(Healthy, DateTime.Now))
        {
            case WatchDecision.Restart:
                var Sw = Stopwatch.StartNew();
                Log.Intervention($"Web sunucusu {Config.Port} portunda yanıt vermiyor (ardışık hata eşiği); yeniden başlatılıyor — {Driver.Describe()}");
                // Stop and then Start go through the driver for the current mode, and the
                // stopwatch times both for the log line.
                Driver.Stop();
                Driver.Start();
                Log.Info($"Web sunucusu yeniden başlatıldı ({Sw.Elapsed.TotalSeconds:0} sn).");
                break;
            case WatchDecision.Exhausted:
                // This is logged again on every failing tick while the hourly limit stays full.
                Log.Error("Web sunucusu tekrar tekrar düşüyor; saatlik yeniden başlatma sınırı doldu — müdahale edilmiyor, destek gerekir.");
                break;
        }
    }

    private static void TickWorker(SetupPaths Paths, ServiceControl Services, WorkerWatch Worker, MonitorLog Log)
    {
        // app.config ya da config.lanvonex varsa Worker yapılandırılmış sayılır.
        var ConfigExists = File.Exists(Paths.AppConfig) || File.Exists(Path.Combine(Paths.Worker, "config.lanvonex"));
        var Running = Services.IsRunning(RealSetupEngine.WorkerServiceName);
        var HeartbeatFile = Path.Combine(Paths.Worker, "yasiyor.txt");
        // The heartbeat is the last write time of yasiyor.txt in local time, the same clock as
        // DateTime.Now passed to the watcher.
        DateTime? Heartbeat = File.Exists(HeartbeatFile) ? File.GetLastWriteTime(HeartbeatFile) : null;
        if (Running && Heartbeat is null)
        {
            // Heartbeat dosyası yoksa çalışan servis taze sayılır.
            Heartbeat = DateTime.Now;
        }

        switch (Worker.Tick(ConfigExists, Running, Heartbeat, DateTime.Now))
        {
            case WatchDecision.Restart:
                // A stopped worker is started only if the service is installed; a running one with
                // a stale heartbeat is stopped and started again.
                if (!Running)
                {
                    if (Services.Exists(RealSetupEngine.WorkerServiceName))
                    {
                        Log.Intervention("LanvonexWorker çalışmıyor (config.lanvonex var); başlatılıyor.");
                        Services.Start(RealSetupEngine.WorkerServiceName);
                    }
                }
                else
                {
                    Log.Intervention($"LanvonexWorker heartbeat'i eski ({Heartbeat:HH:mm:ss}); yeniden başlatılıyor.");
                    Services.Stop(RealSetupEngine.WorkerServiceName);
                    Services.Start(RealSetupEngine.WorkerServiceName);
                }
                break;
            case WatchDecision.Exhausted:
                Log.Error("LanvonexWorker tekrar tekrar düşüyor; saatlik sınır doldu — müdahale edilmiyor.");
                break;
        }
    }
}
