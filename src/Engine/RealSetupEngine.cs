/*
 * Manages an installation from start to finish: it inspects what is on disk, does first installs,
 * runs updates with backup and rollback, moves a hand-made IIS site into the standard layout, and
 * uninstalls. InspectAsync is meant to run first. It loads the saved config, re-roots Paths_ at
 * the recorded folder, reads the installed state or finds an adopted IIS site, and caches the
 * manifest; RunAsync and UninstallAsync then work from those fields. RunAsync hands off to
 * InstallAsync or UpdateAsync. Both download the package, install prerequisites, extract it inside
 * the root, register and start the hosting driver and the worker, probe /saglik, and only then
 * register the monitor. Driver() picks the hosting driver (Windows service or IIS) from the
 * config's Mode, and every step's progress goes through Report.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Lanvonex.Setup.Engine.Hosting;
using Lanvonex.Setup.Engine.Monitor;
using Microsoft.Win32;
using Lanvonex.Setup.Engine.Payload;

namespace Lanvonex.Setup.Engine;

/// <summary>Gerçek kurulum motoru: paketi indirir, Windows servisi ya da IIS sitesi olarak kurar, günceller, geri alır ve kaldırır.</summary>
public sealed class RealSetupEngine : ISetupEngine
{
    // Worker servisi (görev koşan süreç) — LanvonexServer'la AYNI sürümde geliyor; ayrı servis olarak kurulup
    // başlatılır, kaldırmada silinir. Yedek-geri al o servisi de durdurup o klasörü de yedeğe alır.
    public const string WorkerServiceName = "LanvonexWorker";
    // İzleyici servis — yönetilen iki servisi (LanvonexServer + LanvonexWorker) izler, düşerse yeniden başlatır, her
    // müdahaleyi Olay Günlüğü'ne yazar. Setup EXE'sinin --watch moduyla çalışır.
    public const string MonitorServiceName = "LanvonexMonitor";
    /// <summary>
    /// These fields are mutable because InspectAsync, MigrateAdoptedAsync and successful installs
    /// replace the engine's view of where and how the product is installed.
    /// </summary>
    private IPayloadSource Payload_;
    private SetupLog Log_;
    private ServiceControl Services_;
    private ProcessRunner Runner_;
    private readonly IisAdmin Iis_;
    private readonly WindowsFeatures Features_;
    private readonly HostingBundleInstaller Bundle_;
    private readonly CertificateStore Certificates_;
    /// <summary>
    /// Starts at the default layout. InspectAsync replaces it when the saved record points at an
    /// existing folder, and successful installs and migrations replace it too.
    /// </summary>
    private SetupPaths Paths_;
    /// <summary>
    /// Null means no saved installation record was found. UpdateAsync then needs an adopted IIS
    /// site to migrate, or it throws.
    /// </summary>
    private SetupConfig? Config_;
    /// <summary>
    /// Cached by InspectAsync so DownloadAsync can reuse it. Null means the payload source was
    /// unreachable at inspection time.
    /// </summary>
    private PayloadManifest? Manifest_;
    /// <summary>
    /// Set only by ReadAdopted when no record exists, and cleared once MigrateAdoptedAsync
    /// finishes, so the migration runs at most once per engine.
    /// </summary>
    private IisSite? Adopted_;
    /// <summary>
    /// The setup executable path that the monitor service runs with --watch and that the uninstall
    /// entry points at. SetupExePath refreshes it after each install, update or migration.
    /// </summary>
    private string SetupExe_;
    private string? AcceptedCode_;

    /// <summary>
    /// The IIS, Windows feature, hosting bundle and certificate helpers are built once here over
    /// the same Runner_ and Log_. Every IisDriver that Driver() creates shares them.
    /// </summary>
    public RealSetupEngine(IPayloadSource Payload, SetupLog Log, ServiceControl Services, ProcessRunner Runner)
    {
        Payload_ = Payload;
        Log_ = Log;
        Services_ = Services;
        Runner_ = Runner;
        Iis_ = new IisAdmin(Runner_);
        Features_ = new WindowsFeatures(Runner_);
        Bundle_ = new HostingBundleInstaller(Runner_, Log_);
        Certificates_ = new CertificateStore(Runner_, Log_);
        Paths_ = SetupPaths.Default;
        SetupExe_ = SetupPaths.Default.SetupExe;
    }

    /// <summary>
    /// Paths_ must be re-rooted before ReadInstalled runs, because that method checks
    /// Paths_.ServerDll. The code is only checked when there is both an installation and a
    /// reachable manifest; a fresh machine or an offline run reports Valid as true.
    /// </summary>
    public async Task<SetupInspection> InspectAsync(CancellationToken Cancellation)
    {
        Config_ = SetupConfig.Load(Paths_);
        if (Config_ != null && Directory.Exists(Config_.Folder))
        {
            // Paket başka sürücüde de kurulmuş olabilir — kayıtlı klasör yolu belirler.
            Paths_ = new SetupPaths(Config_.Folder);
        }
        // With no saved record, this call can also set Adopted_, which UpdateAsync later uses to
        // decide on migration.
        var Installed = ReadInstalled();
        Manifest_ = await Payload_.GetManifestAsync(Cancellation);
        // The version falls back in order: the manifest version, then this assembly's version,
        // then 0.0.0.
        var Version = Manifest_?.Version ?? typeof(RealSetupEngine).Assembly.GetName().Version ?? new(0, 0, 0);
        var Valid = true;
        var Code = Config_?.InstallationCode;
        if (Installed != null && Manifest_ != null)
        {
            // An existing installation with no stored code counts as invalid without calling the
            // payload source.
            Valid = Code != null && (await Payload_.ValidateCodeAsync(Code, Cancellation)).Valid;
        }
        Log_.Info($"İnceleme: kurulu={Installed?.Version.ToString(3) ?? "yok"} kip={Installed?.Mode.ToString() ?? "-"} paket={Version.ToString(3)} erişim={Manifest_ != null} kod={Valid}");
        return new SetupInspection(Version, Installed, Manifest_ != null, Valid, Code);
    }

    /// <summary>Kurulum kaydı + sunucu DLL'i (DLL yoksa kurulu sayılmaz).</summary>
    private InstalledState? ReadInstalled()
    {
        // No record means the only way to be "installed" is a hand-made IIS site.
        if (Config_ == null)
        {
            return ReadAdopted();
        }

        // A record whose server DLL has gone is treated as not installed, so the wizard offers a
        // fresh install.
        if (!File.Exists(Paths_.ServerDll))
        {
            return null;
        }

        // The DLL's own file version wins over the recorded one. Version.Parse throws if the
        // record holds a malformed version string.
        var InstalledVersion = DllVersion(Paths_.ServerDll) ?? Version.Parse(Config_.Version);
        var Running = Driver(Paths_, Config_).IsRunning();
        return new InstalledState(InstalledVersion, Config_.Mode, Paths_.Root, Config_.LastUpdated, Running, null);
    }

    /// <summary>Kurulum kaydı yoksa: sunucu DLL'ini barındıran elle kurulmuş IIS sitesini arar.</summary>
    private InstalledState? ReadAdopted()
    {
        if (!IisAdmin.IsAvailable)
        {
            return null;
        }

        // The first site whose physical path holds the server DLL is taken; sites with an empty
        // path are skipped before File.Exists is called.
        Adopted_ = Iis_.ListSites().FirstOrDefault(x => x.PhysicalPath.Length > 0 && File.Exists(Path.Combine(x.PhysicalPath, "Lanvonex.Server.dll")));
        if (Adopted_ == null)
        {
            return null;
        }

        var AdoptedVersion = DllVersion(Path.Combine(Adopted_.PhysicalPath, "Lanvonex.Server.dll")) ?? new Version(0, 0, 0);
        Log_.Info($"Elle kurulmuş IIS sitesi bulundu: {Adopted_.Name} → {Adopted_.PhysicalPath} ({AdoptedVersion.ToString(3)})");
        // A site state of "Started" counts as running. The last argument is the message the wizard
        // shows about the coming migration.
        return new InstalledState(AdoptedVersion, HostingMode.Iis, Adopted_.PhysicalPath, null, Adopted_.State == "Started",
            $"Mevcut IIS kurulumu bulundu (site {Adopted_.Name}). Güncellemeyle C:\\Lanvonex düzenine taşınır; site adı ve ayarlar korunur.");
    }

    private static Version? DllVersion(string Path)
    {
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(Path).FileVersion, out var Parsed))
        {
            return null;
        }

        return new Version(Parsed.Major, Parsed.Minor, Parsed.Build);
    }

    // Sihirbaz dışında elle kurulmuş IIS sitesini C:\Lanvonex düzenine taşır; site ve havuz adı korunur.

    private async Task MigrateAdoptedAsync(IProgress<SetupStepProgress>? Progress)
    {
        // Only reachable through UpdateAsync when ReadAdopted found a site.
        var Site = Adopted_ ?? throw new InvalidOperationException("Benimsenecek site yok.");
        var Paths = SetupPaths.Default;
        Report(Progress, "backup", $"Mevcut IIS kurulumu C:\\Lanvonex düzenine taşınıyor", StepState.Running, Indeterminate: true, Cancellable: false);
        // Bindings "http/*:16969:" / "https/IP:port:host" — önce http bağlamalarının ilk sayısal
        // portu, yoksa https'ninki; hiç yoksa IIS varsayılan 80.
        // Site adı/havuz adı korunur.
        var Port = Site.Bindings.OrderBy(x => x.StartsWith("https", StringComparison.OrdinalIgnoreCase)).Select(x => x.Split(':')).Where(x => x.Length >= 2 && int.TryParse(x[1], out _)).Select(x => int.Parse(x[1])).FirstOrDefault(80);
        // The new config carries no PfxPath; a site bound only over https is probed over https.
        var Https = Site.Bindings.Any(x => x.StartsWith("https", StringComparison.OrdinalIgnoreCase));
        // IisHttps is true only when the site has no http/ binding at all. The app pool falls back
        // to the site name when IIS reports none.
        var Config = new SetupConfig
        {
            Version = (DllVersion(Path.Combine(Site.PhysicalPath, "Lanvonex.Server.dll")) ?? new Version(0, 0, 0)).ToString(3),
            Mode = HostingMode.Iis, Folder = Paths.Root, Port = Port,
            IisHttps = Https && !Site.Bindings.Any(x => x.StartsWith("http/", StringComparison.OrdinalIgnoreCase)),
            IisSiteName = Site.Name, IisAppPoolName = Site.AppPool.Length > 0 ? Site.AppPool : Site.Name,
            LastUpdated = null,
        };
        // Every blocking step (the pause, service stops, directory moves) runs on a pool thread.
        // The engine fields are only swapped after it completes.
        await Task.Run(() =>
        {
            // app_offline.htm — site isteği kesilir, dosya kilitleri bırakılır.
            File.WriteAllText(Path.Combine(Site.PhysicalPath, "app_offline.htm"), "<html><body>SyvaLor taşınıyor</body></html>");
            Thread.Sleep(2000);
            Iis_.StopAppPool(Config.IisAppPoolName);
            Services_.Stop(WorkerServiceName);
            Directory.CreateDirectory(Paths.Root);
            // The log moves into the new root before the app folder moves, so the migration's own
            // entries land in the new layout.
            Log_.Relocate(Paths.Log);
            // If the site already lives at Paths.App, MoveDirectory returns without touching it.
            MoveDirectory(Site.PhysicalPath, Paths.App);
            File.Delete(Path.Combine(Paths.App, "app_offline.htm"));
            // Worker — eski servisin klasörü de yeni düzene taşınır.
            var Worker = WorkerImagePath();
            // The old worker folder moves only when it differs from Paths.Worker. Its service is
            // deleted first, so RegisterWorker later recreates it pointing at Paths.WorkerExe.
            if (Worker != null && Directory.Exists(Path.GetDirectoryName(Worker)!))
            {
                var WorkerDir = Path.GetDirectoryName(Worker)!;
                if (!string.Equals(Path.GetFullPath(WorkerDir), Path.GetFullPath(Paths.Worker), StringComparison.OrdinalIgnoreCase))
                {
                    Services_.Delete(WorkerServiceName);
                    MoveDirectory(WorkerDir, Paths.Worker);
                }
            }
            Config.Save(Paths);
        });
        // From here on UpdateAsync reads Config_ and Paths_ as a normal installation in the
        // default layout.
        Paths_ = Paths;
        Config_ = Config;
        Adopted_ = null;
        // May copy the running setup executable into the new root; the uninstall entry written
        // next uses the resulting path.
        SetupExe_ = SetupExePath(Paths);
        UninstallRegistry.Write(Paths, Version.Parse(Config.Version), SetupExe_);
        Log_.Info($"Göç tamamlandı: {Site.PhysicalPath} → {Paths.App}; site {Config.IisSiteName}, havuz {Config.IisAppPoolName}, port {Port}{(Https ? " (https — sertifika IIS'te kaldı)" : "")}");
        Report(Progress, "backup", "Mevcut kurulum C:\\Lanvonex düzenine taşındı", StepState.Done, Paths.App, Cancellable: false);
    }

    private static string? WorkerImagePath()
    {
        // Reads the worker service's registered command line. Surrounding quotes are stripped, and
        // the result is null when the service does not exist.
        using var Key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + WorkerServiceName);
        return (Key?.GetValue("ImagePath") as string)?.Trim().Trim('"');
    }

    /// <summary>
    /// The code is only remembered in AcceptedCode_ when valid. An invalid code leaves any earlier
    /// accepted code in place.
    /// </summary>
    public async Task<CodeCheck> ValidateCodeAsync(string Code, CancellationToken Cancellation)
    {
        var Check = await Payload_.ValidateCodeAsync(Code, Cancellation);
        // A code accepted on the Welcome page replaces a stored one that is no longer recognised:
        // UpdateAsync downloads with it and saves it into kurulum.json once the update succeeds.
        if (Check.Valid)
        {
            AcceptedCode_ = Code;
        }

        return Check;
    }

    /// <summary>
    /// Checks the port by briefly binding a listener on all interfaces. A SocketException, such as
    /// the address already being in use, answers false. The check is synchronous, and its result is
    /// wrapped in a completed task.
    /// </summary>
    public Task<bool> IsPortFreeAsync(int Port, CancellationToken Cancellation)
    {
        try
        {
            using var Listener = new TcpListener(IPAddress.Any, Port);
            Listener.Start();
            Listener.Stop();
            return Task.FromResult(true);
        }
        catch (SocketException)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Builds a throwaway IIS-mode config just to get an IisDriver for the check, whatever mode is
    /// currently installed.
    /// </summary>
    public Task<IReadOnlyList<IisPrerequisite>> CheckIisPrerequisitesAsync(CancellationToken Cancellation)
            => Driver(Paths_, new SetupConfig { Mode = HostingMode.Iis }).CheckPrerequisitesAsync(Cancellation);

    /// <summary>
    /// An update plan carries no settings, so the installed mode from Config_ decides whether the
    /// prerequisite step appears.
    /// </summary>
    public IReadOnlyList<SetupStepDefinition> DescribeSteps(SetupPlan Plan) => DescribeSteps(Plan.Action, Plan.Settings?.Mode ?? Config_?.Mode);

    /// <summary>The step list for an action and hosting mode; the demo engine lists the same.</summary>
    internal static IReadOnlyList<SetupStepDefinition> DescribeSteps(SetupAction Action, HostingMode? Mode)
    {
        // Worked example: an update of a Windows service install on a machine that already has the
        // runtime lists download, backup, copy, services and health. An IIS install lists
        // download, prereq, copy, services and health.
        var Steps = new List<SetupStepDefinition> { new("download", "İndiriliyor") };
        if (Mode == HostingMode.Iis || !HostingBundleInstaller.IsRuntimeInstalled())
        {
            Steps.Add(new("prereq", "Önkoşullar kuruluyor"));
        }

        if (Action != SetupAction.Install)
        {
            Steps.Add(new("backup", "Yedekleniyor"));
        }

        Steps.Add(new("copy", "Dosyalar kopyalanıyor"));
        Steps.Add(new("services", "Servisler kuruluyor ve başlatılıyor"));
        Steps.Add(new("health", "Sağlık kontrolü"));
        return Steps;
    }

    public async Task<SetupResult> RunAsync(SetupPlan Plan, IProgress<SetupStepProgress>? Progress, CancellationToken Cancellation)
    {
        Log_.Info($"Koşum: {Plan.Action} → {Plan.TargetVersion.ToString(3)}");
        try
        {
            // Exceptions from migration, download or prerequisites escape InstallAsync and
            // UpdateAsync and are turned into results here. The result reports the target version
            // because nothing was changed.
            return Plan.Action == SetupAction.Install ? await InstallAsync(Plan, Progress, Cancellation) : await UpdateAsync(Plan, Progress, Cancellation);
        }
        catch (OperationCanceledException)
        {
            // Only a cancel during the download, which sits outside InstallAsync's and
            // UpdateAsync's try blocks, gets here: nothing of the new version is on disk yet.
            Log_.Info("İndirme sırasında vazgeçildi.");
            return new SetupResult(SetupOutcome.Cancelled, Plan.TargetVersion, null, null, null, Log_.Path, null);
        }
        catch (Exception E)
        {
            Log_.Error("Koşum beklenmedik hatayla bitti", E);
            return new SetupResult(SetupOutcome.Failed, Plan.TargetVersion, null, null, null, Log_.Path, E.Message);
        }
    }

    private async Task<SetupResult> InstallAsync(SetupPlan Plan, IProgress<SetupStepProgress>? Progress, CancellationToken Cancellation)
    {
        // A first install needs the user's settings. Without them the exception ends up as a
        // Failed result from RunAsync.
        var Settings = Plan.Settings ?? throw new InvalidOperationException("İlk kurulum ayarsız çağrıldı.");
        var Paths = new SetupPaths(Settings.Folder);
        // The config is built entirely from the settings before anything touches the disk. It is
        // saved only after the services are registered.
        var Config = new SetupConfig
        {
            Version = Plan.TargetVersion.ToString(3), Mode = Settings.Mode, Folder = Paths.Root, Port = Settings.Port,
            PfxPath = Settings.PfxPath, PfxPassword = Settings.PfxPassword, InstallationCode = Settings.InstallationCode,
            LastUpdated = DateTimeOffset.Now,
        };
        var Driver = this.Driver(Paths, Config);
        // The download sits outside the try, so a cancel there reaches RunAsync, which answers
        // Cancelled with nothing on disk to clean up.
        var Zip = await DownloadAsync(Plan, Settings.InstallationCode, Progress, Cancellation);
        try
        {
            // Prerequisites go in before the root folder exists, so that step's log stays at its
            // original location.
            await InstallPrerequisitesAsync(Driver, Zip, Progress);
            Directory.CreateDirectory(Paths.Root);
            // The log can only move once the root exists.
            Log_.Relocate(Paths.Log);
            await ExtractAsync(Zip, Paths, Progress, Cancellation);
            // This runs after the extract: a kept config.lanvonex or keys folder is restored only when
            // the package did not ship its own.
            RestoreKeptConfig(Paths);
            // SetupExe_ must be set before the uninstall entry is written and before
            // RegisterMonitor registers it as the monitor's binary.
            SetupExe_ = SetupExePath(Paths);
            // This is the last cancellation point. After it, every step reports itself as not
            // cancellable.
            Cancellation.ThrowIfCancellationRequested();
            Report(Progress, "services", "Servisler kuruluyor ve başlatılıyor", StepState.Running, Cancellable: false);
            Driver.Register(Paths, Config);
            RegisterWorker(Paths);
            // Saved after registration. Both failure paths delete it again through Cleanup.
            Config.Save(Paths);
            UninstallRegistry.Write(Paths, Plan.TargetVersion, SetupExe_);
            Driver.Start();
            StartWorker();
            Report(Progress, "services", "Servisler başlatıldı", StepState.Done, "LanvonexServer · LanvonexWorker");
            // On failure HealthAsync throws. The catch below then removes the service
            // registrations but leaves the files for inspection.
            await HealthAsync(Config, Driver, Progress);
            // The monitor is registered only after health passes, so it never starts restarting a
            // build that failed its check.
            RegisterMonitor(Paths);
            // The engine's view moves to the new installation only on success.
            Paths_ = Paths;
            Config_ = Config;
            Log_.Info("Kurulum tamamlandı.");
            return new SetupResult(SetupOutcome.Installed, Plan.TargetVersion, Address(Config), null, null, Log_.Path, null, new[] { WindowsServiceDriver.ServiceName, WorkerServiceName, MonitorServiceName });
        }
        catch (OperationCanceledException)
        {
            Log_.Info("Kurulumdan vazgeçildi; temizleniyor.");
            // A cancel removes the service registrations, the settings file, and both the app and
            // worker folders.
            Cleanup(Paths, Driver, DeleteFiles: true);
            return new SetupResult(SetupOutcome.Cancelled, Plan.TargetVersion, null, null, null, Log_.Path, null);
        }
        catch (Exception E)
        {
            Log_.Error("Kurulum başarısız; servis kayıtları kaldırılıyor (dosyalar inceleme için bırakıldı)", E);
            Cleanup(Paths, Driver, DeleteFiles: false);
            return new SetupResult(SetupOutcome.Failed, Plan.TargetVersion, null, null, null, Log_.Path, E.Message);
        }
    }

    // Güncelleme akışı — paket indirilip önkoşullar kurulduktan SONRA servisler durdurulur.

    private async Task<SetupResult> UpdateAsync(SetupPlan Plan, IProgress<SetupStepProgress>? Progress, CancellationToken Cancellation)
    {
        // Migration happens before anything else, so a failure there surfaces from RunAsync as
        // Failed with the old site already moved or partly moved.
        if (Config_ == null && Adopted_ != null)
        {
            // Elle kurulmuş IIS sitesi → önce C:\Lanvonex düzenine göç, sonra güncelleme.
            await MigrateAdoptedAsync(Progress);
        }
        var Config = Config_ ?? throw new InvalidOperationException("kurulum.json bulunamadı; güncelleme yapılamıyor.");
        // A code accepted in this session replaces the stored one. It reaches disk only through
        // the Config.Save that follows a healthy update.
        if (AcceptedCode_ != null)
        {
            Config.InstallationCode = AcceptedCode_;
        }
        var Paths = Paths_;
        var Driver = this.Driver(Paths, Config);
        // Read before the backup moves the DLL away. Afterwards ReadInstalled would see no DLL and
        // return null.
        var OldVersion = ReadInstalled()?.Version ?? Version.Parse(Config.Version);
        // An installation with no stored code downloads with an empty code.
        var Zip = await DownloadAsync(Plan, Config.InstallationCode ?? "", Progress, Cancellation);
        // The download and prerequisites happen while the old version is still serving. Their
        // failures propagate to RunAsync and leave the installation untouched.
        await InstallPrerequisitesAsync(Driver, Zip, Progress);
        // Downtime is measured from the service stop through the passed health check.
        var Downtime = Stopwatch.StartNew();
        // Stays null until Backup returns. The catch uses that to tell "files untouched" apart
        // from "files moved".
        string? BackupFolder = null;
        try
        {
            // Yedek
            Report(Progress, "backup", "Yedekleniyor", StepState.Running, Indeterminate: true, Cancellable: false);
            // The monitor is stopped before the services it watches; while it runs it would
            // restart LanvonexServer or LanvonexWorker in the middle of the backup move.
            Services_.Stop(MonitorServiceName);
            Driver.Stop();
            Services_.Stop(WorkerServiceName);
            // Backup moves the app and worker folders rather than copying them, so the extract
            // below writes into empty folders.
            BackupFolder = Backup(Paths, OldVersion);
            Report(Progress, "backup", "Yedeklendi", StepState.Done, BackupFolder);
            // Dağıt
            await ExtractAsync(Zip, Paths, Progress, Cancellation);
            // The old config.lanvonex and keys overwrite whatever the package ships, so site settings
            // survive the update.
            RestoreConfig(Paths, BackupFolder);
            // Kur + Başlat
            Report(Progress, "services", "Servisler başlatılıyor", StepState.Running, Indeterminate: true, Cancellable: false);
            Driver.Register(Paths, Config); // idempotent
            RegisterWorker(Paths);
            Driver.Start();
            StartWorker();
            Report(Progress, "services", "Servisler başlatıldı", StepState.Done);
            // Sağlık
            await HealthAsync(Config, Driver, Progress);
            Downtime.Stop();
            // Kayıt
            Config.Version = Plan.TargetVersion.ToString(3);
            Config.LastUpdated = DateTimeOffset.Now;
            Config.Save(Paths);
            SetupExe_ = SetupExePath(Paths);
            UninstallRegistry.Write(Paths, Plan.TargetVersion, SetupExe_);
            // Pruning runs after success. The backup just made is the newest, so it is always
            // among the three kept.
            PruneBackups(Paths);
            // Re-registering points the monitor at the current SetupExe_, which may have moved to
            // the root by now.
            RegisterMonitor(Paths);
            Log_.Info($"Güncelleme tamamlandı; kesinti {Downtime.Elapsed.TotalSeconds:0} sn.");
            return new SetupResult(SetupOutcome.Updated, Plan.TargetVersion, null, Downtime.Elapsed, BackupFolder, Log_.Path, null, new[] { WindowsServiceDriver.ServiceName, WorkerServiceName, MonitorServiceName });
        }
        catch (Exception E)
        {
            string Reason;
            // A service start failure whose message contains "Cannot start service" gets a shorter
            // text. Any other exception keeps its own message as the reason.
            if (E is OperationCanceledException)
            {
                Reason = "Vazgeçildi.";
            }
            else if (E is InvalidOperationException && E.Message.Contains("Cannot start service", StringComparison.OrdinalIgnoreCase))
            {
                Reason = "Yeni sürümün servisi başlatılamadı.";
            }
            else
            {
                Reason = E.Message;
            }
            Log_.Error($"Güncelleme kesildi; geri alınıyor: {Reason} ({E.Message})");
            // Nothing was moved yet: the failure came from stopping services. Restarting is
            // enough, and the result keeps the old version.
            if (BackupFolder == null)
            {
                TryStart(Driver); // Yedek alınmadan kesildi → dosyalar yerinde; servisler yeniden başlatılır.
                return new SetupResult(E is OperationCanceledException ? SetupOutcome.Cancelled : SetupOutcome.Failed, OldVersion, null, null, null, Log_.Path, Reason);
            }
            // RollBackAsync answers false both when it throws and when the restored version fails
            // its health probe. Either way the result is Failed, and the message names the backup
            // folder.
            var RolledBack = await RollBackAsync(Paths, Driver, BackupFolder, Config, Progress);
            Downtime.Stop();
            var Message = E is OperationCanceledException
                    ? $"Vazgeçtiniz. Değişiklikler geri alındı ve {OldVersion.ToString(3)} yeniden başlatıldı."
                    : $"{Reason} Değişiklikler geri alındı ve {OldVersion.ToString(3)} yeniden başlatıldı.";
            // The rolled-back result lists only the server and worker services, not the monitor.
            return RolledBack
                    ? new SetupResult(SetupOutcome.RolledBack, OldVersion, null, null, null, Log_.Path, Message, new[] { WindowsServiceDriver.ServiceName, WorkerServiceName })
                    : new SetupResult(SetupOutcome.Failed, OldVersion, null, null, null, Log_.Path, $"{Reason} Geri alma da tamamlanamadı — yedek: {BackupFolder}");
        }
    }

    public async Task UninstallAsync(IProgress<SetupStepProgress>? Progress, CancellationToken Cancellation)
    {
        // Falls back from the cached config, to reloading it from disk, to a bare config holding
        // only the folder, so uninstall still runs without a readable record.
        var Config = Config_ ?? SetupConfig.Load(Paths_) ?? new SetupConfig { Folder = Paths_.Root };
        var Driver = this.Driver(Paths_, Config);
        Report(Progress, "services", "Servisler durduruluyor", StepState.Running, Indeterminate: true, Cancellable: false);
        // Monitor ÖNCE silinir: yoksa silinen servisleri yeniden başlatır.
        await Task.Run(() => { Services_.Delete(MonitorServiceName); Driver.Unregister(); Services_.Delete(WorkerServiceName); }, CancellationToken.None);
        Report(Progress, "services", "Servisler durduruldu ve kaydı silindi", StepState.Done, Cancellable: false);
        Report(Progress, "files", "Uygulama dosyaları kaldırılıyor", StepState.Running, Indeterminate: true, Cancellable: false);
        await Task.Run(() =>
        {
            // config.lanvonex and keys live under App, so they must be copied out before App is
            // deleted. A later install puts them back through RestoreKeptConfig.
            KeepConfig(Paths_);
            // The backup folder, log and settings file under the root are not deleted, so a later
            // install finds the kept config and earlier backups.
            DeleteDirectory(Paths_.App);
            DeleteDirectory(Paths_.Worker);
            DeleteDirectory(Path.Combine(Paths_.Root, "prereq"));
            File.Delete(Path.Combine(Paths_.Root, "surum.json"));
            // The copy is skipped when it is the executable running this uninstall.
            TryDeleteSetupCopy(Paths_);
            UninstallRegistry.Remove();
        }, CancellationToken.None);
        Report(Progress, "files", "Uygulama dosyaları kaldırıldı", StepState.Done, Cancellable: false);
        Log_.Info(@"Kaldırıldı; config.lanvonex/keys/yedek/log/kurulum.json yerinde.");
    }

    // ---------------- E I Ş L E M L E R ----------------

    private async Task<string> DownloadAsync(SetupPlan Plan, string Code, IProgress<SetupStepProgress>? Progress, CancellationToken Cancellation)
    {
        // Uses the manifest cached by InspectAsync, fetches it again if that failed, and throws
        // when it is still unreachable.
        var Manifest = Manifest_ ?? await Payload_.GetManifestAsync(Cancellation) ?? throw new InvalidOperationException("Paket bildirimine ulaşılamadı.");
        var RunningTitle = "İndiriliyor";
        Report(Progress, "download", RunningTitle, StepState.Running, Indeterminate: true);
        // Worked example: 52,428,800 of 104,857,600 bytes shows "50 / 100 MB · %50". Megabytes are
        // truncated by integer division, and an unknown total (0) shows 0 percent.
        var Reports = new Progress<(long Done, long Total)>(x =>
        {
            var Percent = x.Total > 0 ? x.Done * 100.0 / x.Total : 0;
            Report(Progress, "download", RunningTitle, StepState.Running, $"{x.Done / 1048576} / {x.Total / 1048576} MB · %{Percent:0}", Percent);
        });
        // This local named File shadows System.IO.File for the rest of the method, which is why
        // the size is read through FileInfo.
        var File = await Payload_.FetchAsync(Manifest, Code, Reports, Cancellation);
        Report(Progress, "download", "İndirildi", StepState.Done, $"{new FileInfo(File).Length / 1048576} MB");
        return File;
    }

    private async Task ExtractAsync(string Zip, SetupPaths Paths, IProgress<SetupStepProgress>? Progress, CancellationToken Cancellation)
    {
        // Zip-slip'e karşı: kök dışına çıkan yollar reddedilir.
        await Task.Run(() =>
        {
            // The whole archive is walked on a pool thread. Totals come from the uncompressed
            // entry lengths.
            using var Archive = ZipFile.OpenRead(Zip);
            var Count = Archive.Entries.Count;
            var Done = 0;
            long Bytes = 0;
            var Total = Archive.Entries.Sum(x => x.Length);
            // The trailing separator keeps the prefix check from accepting a sibling folder: with
            // root C:\Lanvonex\, a target of C:\LanvonexX\a.dll fails the check, while a bare C:\Lanvonex prefix
            // would let it through.
            var Root = Path.GetFullPath(Paths.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var Entry in Archive.Entries)
            {
                // Cancellation is honoured between entries even though the copy step is reported
                // as not cancellable. Files already written stay on disk.
                Cancellation.ThrowIfCancellationRequested();
                // An entry name that is absolute or climbs with ../ resolves outside Root and
                // makes the whole extract throw. Entries written before it remain.
                var Target = Path.GetFullPath(Path.Combine(Paths.Root, Entry.FullName));
                if (!Target.StartsWith(Root, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Paket kök dışına yazmaya çalışıyor: " + Entry.FullName);
                }

                // Zip directory entries end in '/' and only create a folder. File entries create
                // their parent folder and overwrite any existing file.
                if (Entry.FullName.EndsWith('/'))
                {
                    Directory.CreateDirectory(Target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Target)!);
                    Entry.ExtractToFile(Target, true);
                }

                Done++;
                Bytes += Entry.Length;
                // Progress is reported every 25 entries and on the last one: 60 entries report at
                // 25, 50 and 60. An empty archive never enters the loop, so there is no division
                // by zero.
                if (Done % 25 == 0 || Done == Count)
                {
                    var Percent = Done * 100.0 / Count;
                    Report(Progress, "copy", "Dosyalar kopyalanıyor", StepState.Running, $"{Bytes / 1048576} / {Total / 1048576} MB · %{Percent:0}", Percent, Cancellable: false);
                }
            }
        }, Cancellation);
        Report(Progress, "copy", "Dosyalar kopyalandı", StepState.Done, Cancellable: false);
        Log_.Info("Paket açıldı: " + Paths.Root);
    }

    private void RegisterMonitor(SetupPaths Paths)
    {
        // The event source is ensured here, by the installer, before the monitor service starts.
        MonitorLog.EnsureEventSource();
        // A missing service is created. An existing one has its binary path re-pointed at the
        // current SetupExe_ with the --watch argument.
        if (!Services_.Exists(MonitorServiceName))
        {
            Services_.Create(MonitorServiceName, "SyvaLor İzleyici", "SyvaLor izleyici servisi — web sunucusu ve görev servisini izler, düşerse yeniden başlatır (müdahaleler Olay Günlüğü'nde).", SetupExe_, "--watch");
        }
        else
        {
            Services_.SetBinPath(MonitorServiceName, SetupExe_, "--watch");
        }

        try
        {
            Services_.Start(MonitorServiceName);
        }
        catch (Exception E)
        {
            // A monitor that fails to start is only logged. The install or update still counts as
            // successful.
            Log_.Error("LanvonexMonitor başlatılamadı (kurulum yine tamam)", E);
        }
    }

    private void RegisterWorker(SetupPaths Paths)
    {
        // An existing worker service is left as registered. Only a missing one is created,
        // pointing at Paths.WorkerExe with no arguments.
        if (!Services_.Exists(WorkerServiceName))
        {
            Services_.Create(WorkerServiceName, "SyvaLor Görev Servisi", "SyvaLor zamanlanmış görev servisi (Worker) — görevleri merkez veritabanından okur, koşumları ayrı process'te çalıştırır.", Paths.WorkerExe, "");
        }
    }

    // ---- Yedek · geri alma · izleme ----------------------------------------------------------

    /// <summary>app + worker klasörleri sürüm-tarih adlı yedek klasörüne taşınır.</summary>
    private string Backup(SetupPaths Paths, Version Version)
    {
        // The folder name is the three-part version, the local date as yyyyMMdd and the time as
        // HHmm, joined by hyphens. RollBackAsync takes the part before the first hyphen as its
        // label.
        var Folder = Path.Combine(Paths.Backup, $"{Version.ToString(3)}-{DateTime.Now:yyyyMMdd-HHmm}");
        Directory.CreateDirectory(Folder);
        // Both moves are no-ops when the folder is missing, so an installation without a worker
        // folder still backs up.
        MoveDirectory(Paths.App, Path.Combine(Folder, "app"));
        MoveDirectory(Paths.Worker, Path.Combine(Folder, "worker"));
        Log_.Info("Yedek: " + Folder);
        return Folder;
    }

    private static void RestoreConfig(SetupPaths Paths, string BackupFolder)
    {
        // The old config.lanvonex replaces the package's copy outright. Keys are merged file by
        // file: same-named files are overwritten, and files only the package ships remain.
        var OldConfig = Path.Combine(BackupFolder, "app", "config.lanvonex");
        if (File.Exists(OldConfig))
        {
            File.Copy(OldConfig, Paths.AppConfig, overwrite: true);
        }

        CopyDirectory(Path.Combine(BackupFolder, "app", "keys"), Paths.AppKeys);
    }

    private void PruneBackups(SetupPaths Paths)
    {
        if (!Directory.Exists(Paths.Backup))
        {
            return;
        }

        // The three newest backups are kept, by when their folders were created; the names begin
        // with the version, which would put 2.9.x above 2.10.x.
        var Folders = Directory.GetDirectories(Paths.Backup).OrderByDescending(Directory.GetCreationTimeUtc);
        // Everything after the three newest is deleted. A backup that RollBackAsync already
        // removed is never seen here.
        foreach (var Old in Folders.Skip(3))
        {
            Log_.Info("Eski yedek siliniyor: " + Old);
            DeleteDirectory(Old);
        }
    }

    /// <summary>Yeni dosyaları siler, yedeği geri taşır, servisleri başlatır ve sağlığı denetler.</summary>
    private async Task<bool> RollBackAsync(SetupPaths Paths, IHostingDriver Driver, string BackupFolder, SetupConfig Config, IProgress<SetupStepProgress>? Progress)
    {
        // Any exception ends the rollback with false, and the backup folder is then left in place.
        // The folder is deleted only after the services were restarted and probed.
        try
        {
            Report(Progress, "remove", "Kopyalanan yeni dosyalar kaldırılıyor", StepState.Running, Indeterminate: true, Phase: SetupPhase.RollingBack);
            // Failures while stopping are only logged, so the rollback still tries to replace the
            // files.
            TryStop(Driver);
            DeleteDirectory(Paths.App);
            DeleteDirectory(Paths.Worker);
            Report(Progress, "remove", "Kopyalanan yeni dosyalar kaldırıldı", StepState.Done, Phase: SetupPhase.RollingBack);
            // Worked example: a backup folder named "2.4.1-…" gives the label "2.4.1".
            var Label = Path.GetFileName(BackupFolder).Split('-')[0];
            Report(Progress, "restore", $"{Label} yedeği geri yükleniyor", StepState.Running, Indeterminate: true, Phase: SetupPhase.RollingBack);
            MoveDirectory(Path.Combine(BackupFolder, "app"), Paths.App);
            MoveDirectory(Path.Combine(BackupFolder, "worker"), Paths.Worker);
            Report(Progress, "restore", $"{Label} yedeği geri yüklendi", StepState.Done, Phase: SetupPhase.RollingBack);
            Report(Progress, "services", "Servisler başlatılıyor", StepState.Running, Indeterminate: true, Phase: SetupPhase.RollingBack);
            // Unlike TryStart, a start failure here throws and makes the rollback report false.
            Driver.Start();
            StartWorker();
            Report(Progress, "services", "Servisler başlatıldı", StepState.Done, Phase: SetupPhase.RollingBack);
            TryStartMonitor();
            Report(Progress, "health", "Sağlık kontrolü", StepState.Running, Indeterminate: true, Phase: SetupPhase.RollingBack);
            var Healthy = await ProbeHealthAsync(Config, Driver);
            Report(Progress, "health", Healthy ? "Sağlık kontrolü geçti" : "Sağlık kontrolü yanıt vermedi", StepState.Done, Phase: SetupPhase.RollingBack);
            // The backup is deleted even when the health probe failed, because the restored files
            // are back in place by now.
            Directory.Delete(BackupFolder, true);
            Log_.Info("Geri alma tamamlandı.");
            return Healthy;
        }
        catch (Exception E)
        {
            Log_.Error("Geri alma başarısız", E);
            return false;
        }
    }

    // ---- Sağlık + olay günlüğü ---------------------------------------------------------------

    /// <summary>Sağlık kontrolü; geçmezse olay günlüğü dökülür ve hata fırlatılır.</summary>
    private async Task HealthAsync(SetupConfig Config, IHostingDriver Driver, IProgress<SetupStepProgress>? Progress)
    {
        Report(Progress, "health", "Sağlık kontrolü", StepState.Running, Indeterminate: true, Cancellable: false);
        // Event log entries from one minute before the probe onward are treated as belonging to
        // this start attempt.
        var Since = DateTime.Now.AddMinutes(-1);
        if (!await ProbeHealthAsync(Config, Driver) || !Driver.IsRunning())
        {
            // The thrown message below sends InstallAsync into cleanup and UpdateAsync into
            // rollback.
            Log_.Error($"Sağlık kontrolü geçmedi — adres {Address(Config)}/saglik; {Driver.Describe()}");
            DumpEventLog(Since);
            throw new InvalidOperationException($"Yeni sürüm başlatıldı ama sağlık kontrolü {HealthTimeout.TotalSeconds:0} saniye içinde yanıt vermedi.");
        }

        Report(Progress, "health", "Sağlık kontrolü geçti", StepState.Done, "/saglik · ok", Cancellable: false);
    }

    /// <summary>/saglik adresini "ok" dönene dek yoklar; arada sunucunun çalıştığını denetler.</summary>
    private async Task<bool> ProbeHealthAsync(SetupConfig Config, IHostingDriver Driver)
    {
        // Only the certificate check is relaxed, and only for loopback URIs, which is all that
        // Address ever produces.
        using var Handler = new HttpClientHandler
        {
            // Yerel sağlık adresi; kurulu sertifika localhost adına düzenlenmemiş olabilir.
            ServerCertificateCustomValidationCallback = (Request, _, _, _) => Request.RequestUri?.IsLoopback == true,
        };
        using var Http = new HttpClient(Handler) { Timeout = TimeSpan.FromSeconds(5) };
        var Clock = Stopwatch.StartNew();
        var LastError = "";
        var LastRunningCheck = 0.0;
        while (Clock.Elapsed < HealthTimeout)
        {
            try
            {
                var Body = await Http.GetStringAsync(Address(Config) + "/saglik");
                // The body must be exactly "ok" after trimming whitespace. The comparison is
                // case-sensitive, so any other text is recorded as the last error.
                if (Body.Trim() == "ok")
                {
                    Log_.Info($"/saglik ok ({Clock.Elapsed.TotalSeconds:0} sn)");
                    return true;
                }

                LastError = "beklenmeyen gövde: " + Body.Trim();
            }
            catch (Exception E) when (E is HttpRequestException or TaskCanceledException)
            {
                LastError = E.Message;
            }

            // The running check is rate-limited to about every 10 seconds of elapsed time, so a
            // crashed server ends the wait early instead of using the full 90 seconds.
            if (Clock.Elapsed.TotalSeconds - LastRunningCheck >= 10)
            {
                LastRunningCheck = Clock.Elapsed.TotalSeconds;
                if (!Driver.IsRunning())
                {
                    Log_.Error($"Sunucu sağlık beklenirken durdu ({Clock.Elapsed.TotalSeconds:0} sn); son hata: {LastError}");
                    return false;
                }
            }

            await Task.Delay(1000);
        }

        Log_.Error("Sağlık zaman aşımı; son hata: " + LastError);
        return false;
    }

    private void DumpEventLog(DateTime Since)
    {
        try
        {
            // Reads the local Application log. Any failure to open or enumerate it is logged, not
            // thrown, so the health failure still surfaces.
            using var Log = new EventLog("Application");
            var Entries = Log.Entries;
            var Count = Entries.Count;
            // Walks backwards from the newest entry over at most 300 entries, and stops at the
            // first entry older than Since.
            for (var Index = Count - 1; Index >= Math.Max(0, Count - 300); Index--)
            {
                EventLogEntry Entry;
                try
                {
                    // An entry that cannot be read is skipped rather than ending the scan.
                    Entry = Entries[Index];
                }
                catch (Exception)
                {
                    continue;
                }

                if (Entry.TimeGenerated < Since)
                {
                    break;
                }

                // Keeps only errors and warnings whose source mentions the product, .NET or
                // Application Error.
                var Relevant = (Entry.Source.Contains("Lanvonex", StringComparison.OrdinalIgnoreCase)
                                || Entry.Source.Contains(".NET", StringComparison.OrdinalIgnoreCase)
                                || Entry.Source.Contains("Application Error", StringComparison.OrdinalIgnoreCase))
                               && Entry.EntryType is EventLogEntryType.Error or EventLogEntryType.Warning;
                if (Relevant)
                {
                    // Messages over 1500 characters are cut with an ellipsis, and line breaks
                    // become " | " so each event stays on one log line.
                    var Message = Entry.Message.Length > 1500 ? Entry.Message.Substring(0, 1500) + "…" : Entry.Message;
                    Log_.Error("OlayGünlüğü [" + Entry.Source + "] " + Message.ReplaceLineEndings(" | "));
                }
            }
        }
        catch (Exception E)
        {
            Log_.Error("Olay günlüğü okunamadı", E);
        }
    }

    /// <summary>
    /// The monitor is deleted first so it cannot restart the services being removed. The first
    /// exception stops the remaining steps and is only logged.
    /// </summary>
    private void Cleanup(SetupPaths Paths, IHostingDriver Driver, bool DeleteFiles)
    {
        try
        {
            Services_.Delete(MonitorServiceName);
            Driver.Unregister();
            Services_.Delete(WorkerServiceName);
            UninstallRegistry.Remove();
            // The settings file goes in both cases, so the next InspectAsync does not see a
            // half-finished installation as installed.
            File.Delete(Paths.SettingsFile);
            if (!DeleteFiles)
            {
                return;
            }

            DeleteDirectory(Paths.App);
            DeleteDirectory(Paths.Worker);
        }
        catch (Exception E)
        {
            Log_.Error("Temizlik tamamlanamadı", E);
        }
    }

    private void TryDeleteSetupCopy(SetupPaths Paths)
    {
        var Current = Environment.ProcessPath ?? "";
        // The copy is skipped when this process is running from it, and when it does not exist.
        if (File.Exists(Paths.SetupExe) && !string.Equals(Path.GetFullPath(Current), Path.GetFullPath(Paths.SetupExe), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                File.Delete(Paths.SetupExe);
            }
            catch (IOException E)
            {
                Log_.Error("Setup kopyası silinemedi", E);
            }
        }
    }

    /// <summary>
    /// Copies rather than moves, because UninstallAsync deletes the app folder right after this
    /// call.
    /// </summary>
    private void KeepConfig(SetupPaths Paths)
    {
        if (File.Exists(Paths.AppConfig))
        {
            File.Copy(Paths.AppConfig, Paths.KeptConfig, true);
            Log_.Info("config.lanvonex korundu: " + Paths.KeptConfig);
        }

        if (Directory.Exists(Paths.AppKeys))
        {
            // Earlier kept keys are cleared first, so keys from two different installations never
            // mix.
            DeleteDirectory(Paths.KeptKeys);
            CopyDirectory(Paths.AppKeys, Paths.KeptKeys);
            Log_.Info("keys korundu: " + Paths.KeptKeys);
        }
    }

    private void RestoreKeptConfig(SetupPaths Paths)
    {
        // A kept file is restored only when the package did not ship one. It is deleted after
        // copying, so it is used at most once.
        if (File.Exists(Paths.KeptConfig) && !File.Exists(Paths.AppConfig))
        {
            File.Copy(Paths.KeptConfig, Paths.AppConfig);
            File.Delete(Paths.KeptConfig);
            Log_.Info("Korunan config.lanvonex geri kondu — web sihirbazı atlanır, önceki kurulumdan devam.");
        }

        if (Directory.Exists(Paths.KeptKeys) && !Directory.Exists(Paths.AppKeys))
        {
            MoveDirectory(Paths.KeptKeys, Paths.AppKeys);
            Log_.Info("Korunan keys geri kondu.");
        }
    }

    /// <summary>
    /// Decides which executable the monitor service and the uninstall entry should run. Without a
    /// known process path it falls back to the layout's default copy.
    /// </summary>
    private string SetupExePath(SetupPaths Paths)
    {
        var Current = Environment.ProcessPath ?? "";
        if (Current.Length == 0)
        {
            return Paths.SetupExe;
        }

        // A DLL beside the executable means a framework-dependent build that cannot run from a
        // lone copy, so the running executable is used where it is.
        if (File.Exists(Path.ChangeExtension(Current, ".dll")))
        {
            Log_.Info("Geliştirici build'i (single-file değil): Setup kopyalanmadı, servis/kaldırma çalışan exe'yi gösterir — " + Current);
            return Current;
        }

        // A normal build copies itself into the root unless it already runs from there. If the
        // copy fails, the running path is returned so services still point at a working
        // executable.
        if (!string.Equals(Path.GetFullPath(Current), Path.GetFullPath(Paths.SetupExe), StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                File.Copy(Current, Paths.SetupExe, true);
            }
            catch (IOException E)
            {
                Log_.Error("Setup kopyası yazılamadı (kaldırma için elle çalıştırılır)", E);
                return Current;
            }
        }

        return Paths.SetupExe;
    }

    /// <summary>
    /// Any mode other than WindowsService gets the IIS driver, which carries the paths and config
    /// that the service driver does not need.
    /// </summary>
    private IHostingDriver Driver(SetupPaths Paths, SetupConfig Config)
    {
        if (Config.Mode == HostingMode.WindowsService)
        {
            return new WindowsServiceDriver(Services_);
        }

        return new IisDriver(Paths, Config, Iis_, Features_, Bundle_, Certificates_, Runner_, Log_);
    }

    private async Task InstallPrerequisitesAsync(IHostingDriver Driver, string Zip, IProgress<SetupStepProgress>? Progress)
    {
        // IIS features are checked only in IIS mode. With the runtime present and every feature
        // installed, the step reports nothing at all.
        var NeedRuntime = !HostingBundleInstaller.IsRuntimeInstalled();
        var NeedFeatures = Driver.Mode == HostingMode.Iis
                           && (await Driver.CheckPrerequisitesAsync(CancellationToken.None)).Any(x => !x.Installed);
        if (!NeedRuntime && !NeedFeatures)
        {
            return;
        }

        // Detail messages keep the step running and non-cancellable, and attach the hint that
        // Windows may appear frozen while it installs.
        IProgress<string> Detail = new Progress<string>(x =>
            Progress.Report(new SetupStepProgress(SetupPhase.Running, "prereq", x, StepState.Running, null, null, true,
                "Bu adım birkaç dakika sürebilir — Windows kendi kurulumunu yürütüyor. Pencere yanıt vermiyormuş gibi görünse de bekleyin.", false)));
        Detail.Report("Önkoşullar kuruluyor");
        // In IIS mode the driver installs features and the runtime from the package. Otherwise
        // only the hosting bundle is installed, on a pool thread. Neither path can be cancelled.
        var RestartNeeded = Driver.Mode == HostingMode.Iis
                ? await Driver.InstallPrerequisitesAsync(Zip, Detail, CancellationToken.None)
                : await Task.Run(() => Bundle_.Install(Zip, Detail));
        // A needed restart is only logged and shown on the step. The install continues without it.
        if (RestartNeeded)
        {
            Log_.Info("Önkoşul kurulumu yeniden başlatma istiyor; kurulum devam eder, makine uygun zamanda yeniden başlatılmalı.");
        }

        Report(Progress, "prereq", "Önkoşullar kuruldu", StepState.Done, RestartNeeded ? "yeniden başlatma önerilir" : null, Cancellable: false);
    }

    internal static string Address(SetupConfig Config)
        => (string.IsNullOrEmpty(Config.PfxPath) && !Config.IisHttps ? "http" : "https") + $"://localhost:{Config.Port}";

    private void StartWorker() => Services_.Start(WorkerServiceName);

    /// <summary>
    /// Skips a monitor that was never registered, and only logs a start failure.
    /// </summary>
    private void TryStartMonitor()
    {
        try
        {
            if (Services_.Exists(MonitorServiceName))
            {
                Services_.Start(MonitorServiceName);
            }
        }
        catch (Exception E)
        {
            Log_.Error("LanvonexMonitor başlatılamadı", E);
        }
    }

    /// <summary>
    /// A failure in Driver.Start skips starting the worker and monitor. Everything is logged, never
    /// thrown, because this runs inside UpdateAsync's catch.
    /// </summary>
    private void TryStart(IHostingDriver Driver)
    {
        try
        {
            Driver.Start();
            StartWorker();
            TryStartMonitor();
        }
        catch (Exception E)
        {
            Log_.Error("Servisler yeniden başlatılamadı", E);
        }
    }

    /// <summary>
    /// The monitor is not stopped here. UpdateAsync stopped it before the backup, and RollBackAsync
    /// restarts it afterwards.
    /// </summary>
    private void TryStop(IHostingDriver Driver)
    {
        try
        {
            Driver.Stop();
            Services_.Stop(WorkerServiceName);
        }
        catch (Exception E)
        {
            Log_.Error("Servisler durdurulamadı", E);
        }
    }

    private static void MoveDirectory(string Source, string Target)
    {
        // A source that already is the target stays where it is; deleting the target would delete it.
        if (!Directory.Exists(Source) || string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(Source)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(Target)), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The target is removed before Directory.Move because the move fails when the target
        // exists. Its parent is created so nested backup targets work.
        Directory.CreateDirectory(Path.GetDirectoryName(Target)!);
        DeleteDirectory(Target);
        Directory.Move(Source, Target);
    }

    /// <summary>
    /// Recursive copy that overwrites same-named files, leaves extra target files alone, and does
    /// nothing when the source is missing.
    /// </summary>
    private static void CopyDirectory(string Source, string Target)
    {
        if (!Directory.Exists(Source))
        {
            return;
        }

        Directory.CreateDirectory(Target);
        foreach (var FilePath in Directory.GetFiles(Source))
        {
            File.Copy(FilePath, Path.Combine(Target, Path.GetFileName(FilePath)), true);
        }

        foreach (var SubDirectory in Directory.GetDirectories(Source))
        {
            CopyDirectory(SubDirectory, Path.Combine(Target, Path.GetFileName(SubDirectory)));
        }
    }

    private static void DeleteDirectory(string Folder)
    {
        if (Directory.Exists(Folder))
        {
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Cancellable is forced false outside the Running phase, so rollback steps never offer a
    /// cancel.
    /// </summary>
    private static void Report(IProgress<SetupStepProgress>? Progress, string Id, string Title, StepState State, string? Detail = null,
                               double? Percent = null, bool Indeterminate = false, bool Cancellable = true, SetupPhase Phase = SetupPhase.Running)
        => Progress.Report(new SetupStepProgress(Phase, Id, Title, State, Detail, Percent, Indeterminate, null, Phase == SetupPhase.Running & Cancellable));

    /// <summary>
    /// Used both as the probe loop's limit and in the failure message shown to the user.
    /// </summary>
    private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(90);
}
