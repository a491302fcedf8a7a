/*
 * Reads and enables Windows optional features by running dism.exe against the running system
 * (/online). /english keeps DISM's output in English, so the text checks work on any UI language.
 * Enable first filters the requested features through IsEnabled, then enables every missing one in
 * a single DISM call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanvonex.Setup.Engine.Hosting;

/// <summary>DISM ile Windows özellikleri — IIS rol hizmetleri ve WebSocket modülü.</summary>
public sealed class WindowsFeatures
{
    private static readonly string Dism = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "dism.exe");
    private readonly ProcessRunner Runner;

    public WindowsFeatures(ProcessRunner Runner) => this.Runner = Runner;

    /// <summary>Bir özellik etkin mi.</summary>
    public bool IsEnabled(string Feature)
    {
        // The check is a text match on "State : Enabled"; a failed run counts as not enabled.
        var r = Runner.Run(Dism, $"/online /get-featureinfo /featurename:{Feature} /english");
        return r.Ok && r.Output.Contains("State : Enabled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Henüz etkin olmayan özellikleri açar. true ⇒ yeniden başlatma gerekli.</summary>
    public bool Enable(IEnumerable<string> Features, IProgress<string>? Progress)
    {
        // Each feature costs one DISM run to check. If none are missing, no install is attempted
        // and no reboot is reported.
        var missing = Features.Where(x => !IsEnabled(x)).ToArray();
        if (missing.Length == 0) return false;
        Progress?.Report("Windows özellikleri kuruluyor — " + string.Join(", ", missing));
        // Example: "/online /enable-feature /featurename:IIS-WebSockets
        // /featurename:IIS-ApplicationInit /all /norestart /english". /all also enables the parent
        // features.
        var args = "/online /enable-feature " + string.Join(' ', missing.Select(x => "/featurename:" + x)) + " /all /norestart /english";
        var r = Runner.Run(Dism, args, TimeSpan.FromMinutes(30));
        var ok = r.ExitCode is 0 or 3010; // 3010 = yeniden başlat
        if (!ok) throw new InvalidOperationException($"Windows özellikleri kurulamadı (DISM {r.ExitCode}): {r.Output}");
        // A restart is also reported when exit code 0 comes with output that mentions "restart".
        return r.ExitCode == 3010 || r.Output.Contains("restart", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The full set passed by IisDriver. Features that are already enabled are skipped by Enable.
    /// </summary>
    public static readonly string[] IisFeatures = [
        "IIS-WebServerRole", "IIS-WebServer", "IIS-CommonHttpFeatures", "IIS-StaticContent",
        "IIS-DefaultDocument", "IIS-HttpErrors", "IIS-ApplicationInit", "IIS-WebSockets", "IIS-ManagementConsole",
    ];
}
