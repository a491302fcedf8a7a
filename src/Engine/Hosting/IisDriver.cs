/*
 * Hosts the application in IIS by combining IisAdmin, WindowsFeatures, HostingBundleInstaller and
 * CertificateStore. Prerequisite checks report IIS, the WebSocket feature and the hosting bundle.
 * Installation enables the missing DISM features first, then runs the bundle only if the runtime
 * or ANCM is absent. Register must run before Start: it creates the pool, grants folder rights,
 * optionally binds a certificate and creates the site. HTTPS is chosen whenever Config.PfxPath is
 * non-empty, and the same test decides whether Unregister removes the port's certificate binding.
 * Stop and Start take down and restore app_offline.htm around an update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvonex.Setup.Engine.Hosting;

public sealed class IisDriver : IHostingDriver
{
    private readonly SetupPaths Paths;
    private readonly SetupConfig Config;
    private readonly IisAdmin Iis;
    private readonly WindowsFeatures Features;
    private readonly HostingBundleInstaller Bundle;
    private readonly CertificateStore Certs;
    private readonly ProcessRunner Runner;
    private readonly SetupLog Log;

    private const string AppOfflineFile = "app_offline.htm";

    public IisDriver(SetupPaths Paths, SetupConfig Config, IisAdmin Iis, WindowsFeatures Features, HostingBundleInstaller Bundle, CertificateStore Certificates, ProcessRunner Runner, SetupLog Log)
    { this.Paths = Paths; this.Config = Config; this.Iis = Iis; this.Features = Features; this.Bundle = Bundle; Certs = Certificates; this.Runner = Runner; this.Log = Log; }

    private string Site => Config.IisSiteName;
    private string Pool => Config.IisAppPoolName;
    private bool Https => !string.IsNullOrEmpty(Config.PfxPath);

    public HostingMode Mode => HostingMode.Iis;

    public Task<IReadOnlyList<IisPrerequisite>> CheckPrerequisitesAsync(CancellationToken Cancellation) => Task.Run<IReadOnlyList<IisPrerequisite>>(() =>
    {
        var iis = IisAdmin.IsAvailable;
        // The WebSocket check runs DISM only when IIS is present; otherwise it is reported as
        // missing.
        var ws  = iis && Features.IsEnabled("IIS-WebSockets");
        // The bundle counts as installed only when both the runtime folder and aspnetcorev2.dll
        // exist.
        var ancm = HostingBundleInstaller.IsRuntimeInstalled() && HostingBundleInstaller.IsAncmInstalled();
        return [
            new IisPrerequisite("IIS", iis, iis ? "kurulu" : "kurulacak · birkaç dk"),
            new IisPrerequisite("WebSocket Protocol", ws, ws ? "kurulu" : "kurulacak"),
            new IisPrerequisite(HostingBundleInstaller.BundleName, ancm, ancm ? "kurulu" : "kurulacak · 1-2 dk"),
        ];
    }, Cancellation);

    public Task<bool> InstallPrerequisitesAsync(string PackageZip, IProgress<string>? Progress, CancellationToken Cancellation) => Task.Run(() =>
    {
        // The reboot flag is set if either DISM or the bundle installer asks for a restart.
        var reboot = Features.Enable(WindowsFeatures.IisFeatures, Progress);
        if (!(HostingBundleInstaller.IsRuntimeInstalled() && HostingBundleInstaller.IsAncmInstalled()))
            reboot |= Bundle.Install(PackageZip, Progress);
        return reboot;
    });

    /// <summary>
    /// Pool, Site and Https read the injected Config field, while PfxPath, Port and Paths.App here
    /// come from the arguments.
    /// </summary>
    public void Register(SetupPaths Paths, SetupConfig Config)
    {
        Iis.EnsureAppPool(Pool);
        // Grants the pool's virtual account Modify rights, inherited by files (OI) and folders
        // (CI), recursively (/T). The pool must already exist, which is why EnsureAppPool runs
        // first.
        Runner.RunOrThrow("icacls.exe", $"\"{Paths.App}\" /grant \"IIS AppPool\\{Pool}:(OI)(CI)M\" /T /Q", "Klasör izni");

        var bindings = new List<string>();
        if (Https)
        {
            // Import returns the thumbprint even when the certificate is already in the store, so
            // a rerun rebinds the same certificate.
            var thumbprint = Certs.Import(Config.PfxPath!, Config.PfxPassword!);
            Certs.BindPort(Config.Port, thumbprint);
            bindings.Add($"https/*:{Config.Port}:");
        }
        else
            bindings.Add($"http/*:{Config.Port}:");

        Iis.EnsureSite(Site, Pool, Paths.App, bindings);
        Log.Info($"IIS: site {Site} → {Paths.App}, havuz {Pool}, bağlama {string.Join(',', bindings)}");
    }

    public void Start()
    {
        // app_offline: dosya varken ANCM worker başlamaz → statik sayfa; durdur/sil güncelleme sırasında.
        var offline = Path.Combine(Paths.App, AppOfflineFile);
        // The offline file must be gone before the pool starts, or ANCM keeps serving the static
        // page.
        if (File.Exists(offline)) File.Delete(offline);
        Iis.StartAppPool(Pool);
        Iis.StartSite(Site);
    }

    public void Stop()
    {
        if (Directory.Exists(Paths.App))
        {
            File.WriteAllText(Path.Combine(Paths.App, AppOfflineFile),
                "<!doctype html><html lang=\"tr\"><meta charset=\"utf-8\"><title>SyvaLor</title><body style=\"font-family:Segoe UI,sans-serif;padding:40px\"><h2>SyvaLor güncelleniyor</h2><p>Birkaç saniye sonra yenileyin.</p></body></html>");
            Thread.Sleep(2000); // aktif istekler boşalsın
        }
        // The pool is stopped only after the offline page has been written and the wait has
        // elapsed.
        Iis.StopAppPool(Pool);
        Thread.Sleep(1000);
    }

    /// <summary>
    /// Both the pool and the site must report Started.
    /// </summary>
    public bool IsRunning() => Iis.IsAppPoolStarted(Pool) && Iis.IsSiteStarted(Site);

    public void Unregister()
    {
        // Both are stopped before being deleted. The certificate binding is removed last and only
        // in HTTPS mode.
        Iis.StopSite(Site);
        Iis.StopAppPool(Pool);
        Iis.DeleteSite(Site);
        Iis.DeleteAppPool(Pool);
        if (Https) Certs.UnbindPort(Config.Port);
    }

    public string Describe() => $"IIS · {Site} sitesi {(IsRunning() ? "çalışıyor" : "durmuş")}";
}
