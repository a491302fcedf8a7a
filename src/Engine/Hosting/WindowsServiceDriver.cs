/*
 * Hosts the application as a self-hosted Windows service that runs Paths.ServerExe, with no IIS
 * involved. It has no prerequisites: the check returns an empty list, and installation reports no
 * reboot. Register creates the service only if it is missing, but writes its environment variables
 * every time. Each lifecycle call is passed to ServiceControl under the fixed service name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvonex.Setup.Engine.Hosting;

/// <summary>Windows Hizmeti — kendi barındırma (self-host); LanvonexServer adlı Windows hizmeti.</summary>
public sealed class WindowsServiceDriver : IHostingDriver
{
    private readonly ServiceControl Services;

    /// <summary>
    /// Every ServiceControl call in this driver uses this single name.
    /// </summary>
    public const string ServiceName = "LanvonexServer";

    public WindowsServiceDriver(ServiceControl Services) { this.Services = Services; }

    public HostingMode Mode => HostingMode.WindowsService;

    public Task<IReadOnlyList<IisPrerequisite>> CheckPrerequisitesAsync(CancellationToken Cancellation) => Task.FromResult<IReadOnlyList<IisPrerequisite>>([]);

    public Task<bool> InstallPrerequisitesAsync(string PackageZip, IProgress<string>? Progress, CancellationToken Cancellation) => Task.FromResult(false);

    public void Register(SetupPaths Paths, SetupConfig Config)
    {
        // An existing service is not recreated, so its executable path and description stay as
        // they were.
        if (!Services.Exists(ServiceName))
            Services.Create(ServiceName, "SyvaLor Sunucu", "SyvaLor web uygulaması (Blazor Server, Kestrel). Güncelleme: TormeRia.exe.", Paths.ServerExe, "");

        var env = new Dictionary<string, string>();
        var https = !string.IsNullOrEmpty(Config.PfxPath);
        env["ASPNETCORE_URLS"] = https ? $"https://*:{Config.Port}" : $"http://*:{Config.Port}";
        if (https)
        {
            // The double underscores map to Kestrel:Certificates:Default in ASP.NET Core
            // configuration. A null password is written as an empty string.
            env["Kestrel__Certificates__Default__Path"] = Config.PfxPath!;
            env["Kestrel__Certificates__Default__Password"] = Config.PfxPassword ?? "";
        }
        // Applied whether the service was just created or already existed, so port or certificate
        // changes take effect on the next start.
        Services.SetEnvironment(ServiceName, env);
    }

    public void Start() => Services.Start(ServiceName);
    public void Stop() => Services.Stop(ServiceName);
    public bool IsRunning() => Services.IsRunning(ServiceName);
    public void Unregister() => Services.Delete(ServiceName);
    public string Describe() => $"Windows servisi · {ServiceName} {(IsRunning() ? "çalışıyor" : "durmuş")}";
}
