/*
 * Manages IIS by running appcmd.exe through ProcessRunner and reading its plain-text or /xml
 * output. ListSites parses the site list, then calls RootApp for each site, which runs appcmd
 * twice more for the root application's pool and the root virtual directory's path, so a listing
 * costs 1 + 2n process runs. SiteExists and DeleteSite go through ListSites, so they carry that
 * cost too. The Ensure methods check for existence first, then create or reconfigure, and throw
 * through RunOrThrow on failure. The start, stop and delete methods use Run and do not throw when
 * appcmd fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Lanvonex.Setup.Engine.Hosting;

/// <summary>appcmd.exe üzerinden IIS yönetimi — COM ya da P/Invoke yok ⇒ AOT sorunsuz.</summary>
public sealed class IisAdmin
{
    /// <summary>
    /// Static so IsAvailable can test for the file without an instance; the path is
    /// System32\inetsrv under the Windows folder.
    /// </summary>
    private static readonly string AppCmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "inetsrv", "appcmd.exe");
    private readonly ProcessRunner Runner;

    public IisAdmin(ProcessRunner Runner) => this.Runner = Runner;

    /// <summary>IIS kurulu mu (appcmd var mı).</summary>
    public static bool IsAvailable => File.Exists(AppCmd);

    /// <summary>IIS sitelerini listeler.</summary>
    public IReadOnlyList<IisSite> ListSites()
    {
        // If appcmd is missing or the listing fails, the result is an empty list rather than an
        // error, so SiteExists then reports false.
        if (!IsAvailable) return Array.Empty<IisSite>();
        var r = Runner.Run(AppCmd, "list site /xml");
        if (!r.Ok) return Array.Empty<IisSite>();
        var list = new List<IisSite>();
        foreach (var site in XDocument.Parse(r.Output).Descendants("SITE"))
        {
            var name = (string?)site.Attribute("SITE.NAME") ?? "";
            var state = (string?)site.Attribute("state") ?? "";
            var bindings = (string?)site.Attribute("bindings") ?? "";
            var (path, pool) = RootApp(name);
            list.Add(new IisSite(name, state, path, bindings.Split(',', StringSplitOptions.RemoveEmptyEntries), pool));
        }
        return list;
    }

    private (string Path, string Pool) RootApp(string SiteName)
    {
        // The trailing "/" addresses the site's root application, and only the first APP element
        // is read; a failed run leaves the pool empty.
        var rApp = Runner.Run(AppCmd, $"list app \"{SiteName}/\" /xml");
        var pool = rApp.Ok ? (string?)XDocument.Parse(rApp.Output).Descendants("APP").FirstOrDefault()?.Attribute("APPPOOL.NAME") ?? "" : "";
        var rv = Runner.Run(AppCmd, $"list vdir \"{SiteName}/\" /xml");
        var path = rv.Ok ? (string?)XDocument.Parse(rv.Output).Descendants("VDIR").FirstOrDefault()?.Attribute("physicalPath") ?? "" : "";
        // physicalPath may hold environment variables, e.g. %SystemDrive%\inetpub\wwwroot becomes
        // C:\inetpub\wwwroot when SystemDrive is C:.
        return (Environment.ExpandEnvironmentVariables(path), pool);
    }

    /// <summary>Verilen adda site var mı.</summary>
    public bool SiteExists(string Name) => ListSites().Any(x => x.Name.Equals(Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Uygulama havuzu var mı.</summary>
    public bool AppPoolExists(string Name)
    {
        var r = Runner.Run(AppCmd, $"list apppool \"{Name}\"");
        // The closing quote in the search text keeps a pool whose name merely starts with Name
        // from counting as a match.
        return r.Ok && r.Output.Contains($"APPPOOL \"{Name}\"", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Uygulama havuzu çalışıyor mu.</summary>
    public bool IsAppPoolStarted(string Name)
    {
        var r = Runner.Run(AppCmd, $"list apppool \"{Name}\" /xml");
        // Only an exact, case-sensitive "Started" counts; any other state, a missing element or a
        // failed run gives false.
        return r.Ok && (string?)XDocument.Parse(r.Output).Descendants("APPPOOL").FirstOrDefault()?.Attribute("state") == "Started";
    }

    /// <summary>Site çalışıyor mu.</summary>
    public bool IsSiteStarted(string Name)
    {
        var r = Runner.Run(AppCmd, $"list site \"{Name}\" /xml");
        return r.Ok && (string?)XDocument.Parse(r.Output).Descendants("SITE").FirstOrDefault()?.Attribute("state") == "Started";
    }

    /// <summary>Havuzu olur-olmaz oluşturur; ayar olarak SyvaLor gereksinimlerini işler (varken ayar düzeltir).</summary>
    public void EnsureAppPool(string Name)
    {
        // A new pool gets an empty managedRuntimeVersion (no CLR) and the Integrated pipeline. The
        // settings below run for new and existing pools alike: zero idle timeout and zero periodic
        // restart keep the worker from being shut down or recycled on a timer.
        if (!AppPoolExists(Name))
            Runner.RunOrThrow(AppCmd, $"add apppool /name:\"{Name}\" /managedRuntimeVersion:\"\" /managedPipelineMode:Integrated", "Uygulama havuzu oluşturma");
        // Zaten var (moduna bakılmaksızın) ⇒ ayarları gereksinimlere düzelt.
        Runner.RunOrThrow(AppCmd, $"set apppool \"{Name}\" /startMode:AlwaysRunning /processModel.idleTimeout:00:00:00 /processModel.loadUserProfile:true /recycling.periodicRestart.time:00:00:00 /processModel.identityType:ApplicationPoolIdentity /autoStart:true", "Uygulama havuzu ayarları");
    }

    /// <summary>Siteyi olur-olmaz oluşturur/günceller (mevcutsa fizikselyol+bağlama+havuz güncellenir).</summary>
    public void EnsureSite(string Name, string AppPool, string PhysicalPath, IReadOnlyList<string> Bindings)
    {
        // The joined string is used only when the site is created. For an existing site, only the
        // root virtual directory's path is reset, and its bindings stay as they are.
        var bindStr = string.Join(',', Bindings);
        if (!SiteExists(Name))
            Runner.RunOrThrow(AppCmd, $"add site /name:\"{Name}\" /physicalPath:\"{PhysicalPath}\" /bindings:\"{bindStr}\"", "Site oluşturma");
        else
            Runner.RunOrThrow(AppCmd, $"set vdir \"{Name}/\" /physicalPath:\"{PhysicalPath}\"", "Site fiziksel yolu");
        // Runs in both branches, so the root app's pool and preload setting are reapplied on every
        // call.
        Runner.RunOrThrow(AppCmd, $"set app \"{Name}/\" /applicationPool:\"{AppPool}\" /preloadEnabled:true", "Site havuz bağı");
        Runner.RunOrThrow(AppCmd, $"set site \"{Name}\" /serverAutoStart:true", "Site otomatik başlatma");
    }

    /// <summary>
    /// These use Run rather than RunOrThrow, so a pool or site that is already stopped or started
    /// does not raise an error.
    /// </summary>
    public void StartAppPool(string Name) => Runner.Run(AppCmd, $"start apppool \"{Name}\"");
    public void StopAppPool(string Name) => Runner.Run(AppCmd, $"stop apppool \"{Name}\"");
    public void StartSite(string Name)  => Runner.Run(AppCmd, $"start site \"{Name}\"");
    public void StopSite(string Name)   => Runner.Run(AppCmd, $"stop site \"{Name}\"");
    /// <summary>
    /// Deletion is attempted only after an existence check, so calling it on a missing site or pool
    /// is a no-op.
    /// </summary>
    public void DeleteSite(string Name) { if (SiteExists(Name)) Runner.Run(AppCmd, $"delete site \"{Name}\""); }
    public void DeleteAppPool(string Name) { if (AppPoolExists(Name)) Runner.Run(AppCmd, $"delete apppool \"{Name}\""); }
}
