/*
 * Derives every install location from one root directory, computing each path on access instead of
 * storing it. The app, worker, backup and log folders sit directly under the root. The config file
 * and the keys folder each have two locations: one inside the app folder and a kept copy at the
 * root. Default builds this layout over the fixed default root.
 */
using System.IO;

namespace Lanvonex.Setup.Engine;

/// <summary>
/// Kurulum dizin düzeni.
/// </summary>
public sealed class SetupPaths(string root)
{
    /// <summary>Varsayılan kurulum kökü.</summary>
    public const string DefaultRoot = @"C:\Lanvonex";

    /// <summary>Sunucu ayar dosyası adı.</summary>
    public const string ConfigFileName = "config.lanvonex";

    /// <summary>Anahtar dosyaları klasör adı.</summary>
    public const string KeysFolderName = "keys";

    /// <summary>Kurulum sihirbazının kopyalandığı sabit ad.</summary>
    public const string SetupExeName = "TormeRia.exe";

    public string Root => root;
    public string App => Path.Combine(Root, "app");
    public string Worker => Path.Combine(Root, "worker");
    public string Backup => Path.Combine(Root, "yedek");
    public string Log => Path.Combine(Root, "log");
    public string SettingsFile => Path.Combine(Root, "kurulum.json");
    public string SetupExe => Path.Combine(Root, SetupExeName);

    /// <summary>
    /// AppConfig and KeptConfig share the same file name and differ only in parent folder. With
    /// root C:\X they resolve to C:\X\app\config.lanvonex and C:\X\config.lanvonex; AppKeys and
    /// KeptKeys pair up the same way.
    /// </summary>
    public string AppConfig => Path.Combine(App, ConfigFileName);
    public string KeptConfig => Path.Combine(Root, ConfigFileName);
    public string AppKeys => Path.Combine(App, KeysFolderName);
    public string KeptKeys => Path.Combine(Root, KeysFolderName);

    public string ServerExe => Path.Combine(App, "Lanvonex.Server.exe");
    public string ServerDll => Path.Combine(App, "Lanvonex.Server.dll");
    public string WorkerExe => Path.Combine(Worker, "Lanvonex.WorkerHost.exe");

    /// <summary>
    /// Each access returns a new instance.
    /// </summary>
    public static SetupPaths Default => new(DefaultRoot);
}
