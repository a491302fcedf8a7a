using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Lanvonex.Setup.Engine.Hosting;

/// <summary>ASP.NET Core Hosting Bundle — IIS barındırmanın önkoşulu: çekirdek runtime + ANCM (aspnetcorev2.dll).</summary>
public sealed class HostingBundleInstaller
{
    private readonly ProcessRunner Runner;
    private readonly SetupLog Log;

    public HostingBundleInstaller(ProcessRunner Runner, SetupLog Log) { this.Runner = Runner; this.Log = Log; }

    /// <summary>Hedef .NET major sürümü (çalışan runtime'ınki).</summary>
    public static int RequiredMajor => Environment.Version.Major;

    public static string BundleName => $"ASP.NET Core {RequiredMajor} Hosting Bundle";

    private static string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    /// <summary>Hedef major sürümde .NET çekirdek runtime var mı.</summary>
    public static bool IsRuntimeInstalled()
    {
        var dir = Path.Combine(ProgramFiles, "dotnet", "shared", "Microsoft.AspNetCore.App");
        // Only the major version is matched: with RequiredMajor 10, any "10.*" folder such as
        // 10.0.1 is enough.
        return Directory.Exists(dir) && Directory.GetDirectories(dir, $"{RequiredMajor}.*").Length > 0;
    }

    /// <summary>IIS ANCM (aspnetcorev2.dll) — hosting bundle'ın IIS modülü.</summary>
    public static bool IsAncmInstalled()
        => File.Exists(Path.Combine(ProgramFiles, "IIS", "Asp.Net Core Module", "V2", "aspnetcorev2.dll"));

    /// <summary>
    /// Paket zip'inden bundle çıkarır ve sessiz kurar. Çıkış kodu: 0 / 1638 / 3010 → başarılı.
    /// Döner true ⇒ yeniden başlatma gerekli (3010).
    /// </summary>
    public bool Install(string PackageZip, IProgress<string>? Progress)
    {
        using var z = ZipFile.OpenRead(PackageZip);
        // Backslashes are turned into slashes so that an entry such as
        // "prereq\dotnet-hosting-x.exe" matches just like "prereq/dotnet-hosting-x.exe".
        var entry = z.Entries.FirstOrDefault(x =>
            x.FullName.Replace('\\', '/').StartsWith("prereq/dotnet-hosting", StringComparison.OrdinalIgnoreCase) &&
            x.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Pakette hosting bundle yok (prereq\\dotnet-hosting-*.exe). Bu makinede .NET runtime kurulu değil; paket-uret.ps1 bundle'ı eklemeli.");
        // Only the file name of the entry is kept, so the bundle always lands directly under
        // %TEMP%\TormeRia, whatever folder it had inside the zip.
        var bundle = Path.Combine(Path.GetTempPath(), "TormeRia", Path.GetFileName(entry.FullName.Replace('\\', '/')));
        Directory.CreateDirectory(Path.GetDirectoryName(bundle)!);
        // Overwrite is true, so a file left from an earlier run does not stop the extraction.
        entry.ExtractToFile(bundle, true);
        Log.Info("Hosting bundle çıkarıldı: " + bundle);

        Progress?.Report($"{BundleName} kuruluyor");
        var r = Runner.Run(bundle, "/install /quiet /norestart", TimeSpan.FromMinutes(20));
        // 1638 (a version is already installed) and 3010 (restart required) are both treated as
        // success, so running again on a machine that already has the bundle does not throw.
        var ok = r.ExitCode is 0 or 1638 or 3010;
        if (!ok)
            throw new InvalidOperationException($"{BundleName} kurulamadı (çıkış {r.ExitCode}). Günlük: %TEMP% altındaki dotnet-hosting-*.log");
        return r.ExitCode == 3010;
    }
}
