/*
 * The demo engine answers every ISetupEngine call with fixed data and short pauses, and the
 * Scenario string decides which branch it shows. InspectAsync picks the installed state and the
 * flags for each scenario. DescribeSteps borrows the real engine's step list, and RunAsync walks
 * those steps through StepAsync, which reports each step as Running and then Done. In the
 * geri-alma scenario the walk stops at the health step and RollBackAsync takes over, reporting the
 * RollingBack phase and returning the older version. Only the download step gets the caller's
 * token, so a cancel can end the run only there.
 */
using Lanvonex.Setup.Engine.Hosting;
using Lanvonex.Setup.Engine.Payload;

namespace Lanvonex.Setup.Engine;

/// <summary>
/// Tanıtım motoru (--demo[=senaryo]): yönetici hakkı istemez; hiçbir şey indirmez, kurmaz ya da
/// değiştirmez. Senaryolar: kurulum, guncelleme, guncel, cevrimdisi, kod, geri-alma; bilinmeyen ad
/// kurulum gibi davranır.
/// </summary>
public sealed class FakeSetupEngine(string Scenario) : ISetupEngine
{
    /// <summary>
    /// PackageVersion is the version on offer. OlderVersion is the installed version in every
    /// scenario except guncel.
    /// </summary>
    private static readonly Version PackageVersion = new(2, 5, 0);
    private static readonly Version OlderVersion = new(2, 4, 1);
    /// <summary>
    /// These are reported as running after an install or update. RollBackAsync reports only the
    /// first two.
    /// </summary>
    private static readonly string[] Services = [WindowsServiceDriver.ServiceName, RealSetupEngine.WorkerServiceName, RealSetupEngine.MonitorServiceName];

    /// <summary>Long enough for the progress page to be seen, short enough for tests.</summary>
    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// In guncel the installed and offered versions are both 2.5.0, so nothing is newer. Every
    /// other scenario compares 2.4.1 with 2.5.0.
    /// </summary>
    private Version InstalledVersion => Scenario == "guncel" ? PackageVersion : OlderVersion;

    public Task<SetupInspection> InspectAsync(CancellationToken Cancellation)
    {
        // This installation is thirty days old and its server is running. Only the scenarios that
        // have an installation use it.
        var Installed = new InstalledState(InstalledVersion, HostingMode.WindowsService, SetupPaths.DefaultRoot,
            DateTimeOffset.Now.AddDays(-30), ServerRunning: true);
        // cevrimdisi clears the first flag, and kod clears the second and stores a code. The
        // silent-runner tests show these end in the unreachable and code-not-recognised messages.
        // Any unknown scenario falls to the last arm and shows a fresh install.
        return Task.FromResult(Scenario switch
        {
            "guncelleme" or "guncel" or "geri-alma" => new SetupInspection(PackageVersion, Installed, true, true),
            "kod" => new SetupInspection(PackageVersion, Installed, true, false, "LANVONEX-DEMO0-DEMO0"),
            "cevrimdisi" => new SetupInspection(PackageVersion, null, false, true),
            _ => new SetupInspection(PackageVersion, null, true, true),
        });
    }

    /// <summary>The demo checks only the code's form.</summary>
    public Task<CodeCheck> ValidateCodeAsync(string Code, CancellationToken Cancellation) => Task.FromResult(PayloadCommon.FormatOnly(Code));

    /// <summary>Port 80 is reported taken, as by IIS's default site.</summary>
    public Task<bool> IsPortFreeAsync(int Port, CancellationToken Cancellation) => Task.FromResult(Port != 80);

    /// <summary>
    /// The list is fixed: the first prerequisite is met and the other two are reported as still to
    /// install.
    /// </summary>
    public Task<IReadOnlyList<IisPrerequisite>> CheckIisPrerequisitesAsync(CancellationToken Cancellation)
        => Task.FromResult<IReadOnlyList<IisPrerequisite>>(
        [
            new("IIS", true, "kurulu"),
            new("WebSocket Protocol", false, "kurulacak"),
            new(HostingBundleInstaller.BundleName, false, "kurulacak · 1-2 dk"),
        ]);

    /// <summary>
    /// A plan without Settings, as an update has, falls back to WindowsService mode to choose the
    /// steps.
    /// </summary>
    public IReadOnlyList<SetupStepDefinition> DescribeSteps(SetupPlan Plan)
        => RealSetupEngine.DescribeSteps(Plan.Action, Plan.Settings?.Mode ?? HostingMode.WindowsService);

    public async Task<SetupResult> RunAsync(SetupPlan Plan, IProgress<SetupStepProgress> Progress, CancellationToken Cancellation)
    {
        // Started is used only for the elapsed time in the Updated result.
        var Started = DateTime.Now;
        try
        {
            foreach (var Step in DescribeSteps(Plan))
            {
                // This check runs before the health step reports anything. The earlier steps
                // finish normally, and health itself appears only in the RollingBack phase.
                if (Scenario == "geri-alma" && Step.StepId == "health")
                {
                    return await RollBackAsync(Progress);
                }

                // Only the download can be cancelled, as in the real engine.
                await StepAsync(Progress, SetupPhase.Running, Step.StepId, Step.Title, Step.StepId == "download" ? Cancellation : CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
            // StepAsync throws OperationCanceledException only on the download step, because every
            // other step gets CancellationToken.None.
            return new SetupResult(SetupOutcome.Cancelled, Plan.TargetVersion);
        }

        // An install plan must carry Settings, which the null-forgiving operator assumes. Every
        // other action ends as Updated, with a backup folder name.
        if (Plan.Action == SetupAction.Install)
        {
            var Address = RealSetupEngine.Address(new SetupConfig { PfxPath = Plan.Settings!.PfxPath, Port = Plan.Settings.Port });
            return new SetupResult(SetupOutcome.Installed, Plan.TargetVersion, Address, RunningServices: Services);
        }

        // The name is the three-part installed version, a dash, then the local time to the minute.
        // Nothing is created on disk.
        var BackupFolder = Path.Combine(SetupPaths.Default.Backup, $"{InstalledVersion.ToString(3)}-{DateTime.Now:yyyyMMdd-HHmm}");
        return new SetupResult(SetupOutcome.Updated, Plan.TargetVersion, null, DateTime.Now - Started, BackupFolder, RunningServices: Services);
    }

    public async Task UninstallAsync(IProgress<SetupStepProgress> Progress, CancellationToken Cancellation)
    {
        // Uninstall ignores Cancellation, so its two steps always run through, about half a second
        // in all.
        await StepAsync(Progress, SetupPhase.Running, "services", "Servisler durduruluyor", CancellationToken.None);
        await StepAsync(Progress, SetupPhase.Running, "files", "Uygulama dosyaları kaldırılıyor", CancellationToken.None);
    }

    /// <summary>geri-alma: the new version fails its health check and the old one is restored.</summary>
    private async Task<SetupResult> RollBackAsync(IProgress<SetupStepProgress> Progress)
    {
        // In geri-alma, InstalledVersion is 2.4.1, so Label is "2.4.1".
        var Label = InstalledVersion.ToString(3);
        await StepAsync(Progress, SetupPhase.RollingBack, "remove", "Kopyalanan yeni dosyalar kaldırılıyor", CancellationToken.None);
        await StepAsync(Progress, SetupPhase.RollingBack, "restore", $"{Label} yedeği geri yükleniyor", CancellationToken.None);
        await StepAsync(Progress, SetupPhase.RollingBack, "services", "Servisler başlatılıyor", CancellationToken.None);
        await StepAsync(Progress, SetupPhase.RollingBack, "health", "Sağlık kontrolü", CancellationToken.None);
        // The result carries InstalledVersion, not the plan's target, because the old version is
        // the one left running.
        return new SetupResult(SetupOutcome.RolledBack, InstalledVersion, WhatHappened:
            $"Yeni sürüm başlatıldı ama sağlık kontrolü 90 saniye içinde yanıt vermedi. Değişiklikler geri alındı ve {Label} yeniden başlatıldı.",
            RunningServices: [WindowsServiceDriver.ServiceName, RealSetupEngine.WorkerServiceName]);
    }

    /// <summary>Reports the step Running, pauses, then reports it Done; only a cancellable token can cut the pause.</summary>
    private static async Task StepAsync(IProgress<SetupStepProgress> Progress, SetupPhase Phase, string Id, string Title, CancellationToken Cancellation)
    {
        // Only steps in the Running phase with a token that can be cancelled show a cancel option.
        // RollingBack steps never do.
        var Cancellable = Phase == SetupPhase.Running && Cancellation.CanBeCanceled;
        Progress.Report(new SetupStepProgress(Phase, Id, Title, StepState.Running, Indeterminate: true, Cancellable: Cancellable));
        // A cancelled token makes Task.Delay throw, so Done is never reported for that step.
        // RunAsync catches the exception.
        await Task.Delay(Pause, Cancellation);
        Progress.Report(new SetupStepProgress(Phase, Id, Title, StepState.Done, Cancellable: false));
    }
}
