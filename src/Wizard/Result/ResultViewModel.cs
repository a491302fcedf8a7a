/*
 * Builds the final page from a setup plan and its result. The outcome is reduced to three kinds:
 * installed, updated or rolled back. That kind selects the heading, text, summary rows and
 * buttons. A Failed outcome shares the rolled-back layout but gets its own wording. Buttons open
 * the address or the log through the shell, retry the same plan through the wizard, or close.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using Lanvonex.Setup.Engine;
using Lanvonex.Setup.Mvvm;

namespace Lanvonex.Setup.Wizard.Result;

public sealed class ResultViewModel : PageViewModel
{
    private readonly SetupPlan Plan_;
    private readonly SetupResult Result_;

    public ResultViewModel(WizardViewModel Wizard, SetupPlan Plan, SetupResult Result) : base(Wizard)
    {
        Plan_ = Plan;
        Result_ = Result;

        // Every outcome other than Installed and Updated, Failed included, maps to RolledBack.
        Kind = Result.Outcome switch
        {
            SetupOutcome.Installed => ResultKind.Installed,
            SetupOutcome.Updated => ResultKind.Updated,
            _ => ResultKind.RolledBack,
        };

        // A comma-separated list of running services, empty when the result gives none; the
        // Updated and fallback rows reuse it.
        var Services = string.Join(", ", Result.RunningServices ?? []);

        // For an install, the worker row says running only when the service list contains the
        // worker's name; a null list counts as not running. For an update, downtime is rounded to
        // whole seconds (e.g. 4.6 s shows 5), or a dash when absent. In the fallback, a Failed
        // outcome shows no running version.
        Rows = Kind switch
        {
            ResultKind.Installed =>
            [
                new ResultRow("Adres", Result.Address ?? ""),
                new ResultRow(
                    "Barındırma",
                    Plan.Settings?.Mode == HostingMode.Iis ? "IIS · site çalışıyor" : "Windows servisi · LanvonexServer çalışıyor"),
                new ResultRow(
                    "Worker",
                    Result.RunningServices?.Contains(RealSetupEngine.WorkerServiceName) == true
                        ? "LanvonexWorker çalışıyor"
                        : "LanvonexWorker kuruldu · tarayıcıdaki kurulum sihirbazı bitince başlar"),
                new ResultRow("Klasör", Plan.Settings?.Folder ?? SetupPaths.DefaultRoot),
            ],

            ResultKind.Updated =>
            [
                new ResultRow(
                    "Kesinti",
                    Result.Downtime is { } Downtime ? $"{Downtime.TotalSeconds:0} saniye" : "—"),
                new ResultRow("Yedek", Result.BackupFolder + " · son 3 sürüm saklanır"),
                new ResultRow("Servisler", Services + " çalışıyor"),
            ],

            _ =>
            [
                new ResultRow(
                    "Çalışan sürüm",
                    Result.Outcome == SetupOutcome.Failed
                        ? "— (servisler durmuş)"
                        : Result.RunningVersion.ToString(3) + " · " + Services + " çalışıyor"),
                new ResultRow("Günlük", Result.LogPath ?? "—"),
            ],
        };

        // The installation code is URL-escaped and appended as a query parameter to the result
        // address.
        OpenBrowserCommand = new RelayCommand(() =>
            OpenShell(Result.Address + "/?kod=" + Uri.EscapeDataString(Wizard.InstallationCode)));

        // The log button is enabled only when a log path is set and the file exists at the moment
        // the condition is evaluated.
        OpenLogCommand = new RelayCommand(() => OpenShell(Result.LogPath ?? ""), () =>
            Result.LogPath is not null && File.Exists(Result.LogPath));

        RetryCommand = new RelayCommand(() => Wizard.RetryAsync(Plan));

        ICommand Close = new RelayCommand(() => Wizard.Close());

        // Only the fallback kind offers retry, and only the installed kind opens the browser.
        Buttons = Kind switch
        {
            ResultKind.Installed =>
            [
                new WizardButton("Tarayıcıda aç", OpenBrowserCommand, true),
                new WizardButton("Kapat", Close),
            ],

            ResultKind.Updated =>
            [
                new WizardButton("Günlüğü aç", OpenLogCommand),
                new WizardButton("Kapat", Close, true),
            ],

            _ =>
            [
                new WizardButton("Günlüğü aç", OpenLogCommand),
                new WizardButton("Yeniden dene", RetryCommand, true),
                new WizardButton("Kapat", Close),
            ],
        };
    }

    public ResultKind Kind { get; }

    public string Heading => Kind switch
    {
        ResultKind.Installed => "LanvonexWorks kuruldu",
        ResultKind.Updated => Result_.RunningVersion.ToString(3) + "'a güncellendi",
        _ => Plan_.Action == SetupAction.Install ? "Kurulum tamamlanamadı" : "Güncelleme tamamlanamadı",
    };

    public string Paragraph => Kind switch
    {
        ResultKind.Installed => "Uygulama çalışıyor. Son adım tarayıcıda: şirket bilgileri ve ilk kullanıcı. Kurulum kodunuz hazır geçiyor, yeniden girmeniz gerekmez.",

        ResultKind.Updated =>
            "Uygulama çalışıyor, sağlık kontrolü geçti. Ayarlarınız ve verileriniz olduğu gibi kaldı.",

        _ => Result_.Outcome == SetupOutcome.Failed
            ? "İşlem tamamlanamadı ve önceki sürüm de başlatılamadı. Verilerinize dokunulmadı; günlük dosyasıyla destek ekibine ulaşın."
            : "Önceki sürüm (" + Result_.RunningVersion.ToString(3) + ") çalışır halde bırakıldı — uygulamanız açık, verilerinizde değişiklik yok. Yeniden denemek güvenlidir.",
    };

    public string WhatHappened => Result_.WhatHappened;

    public string FootNote => Kind switch
    {
        ResultKind.Installed => "Sonraki güncellemeler için bu exe'yi yeniden çalıştırmak yeterli; kod bir daha sorulmaz.",
        ResultKind.Updated => "Yeri hazır: bir sonraki sürümü uygulama içinden (Sistem → Güncelleme) kurabileceksiniz.",
        _ => "Destek gerekirse günlük dosyasını iletin.",
    };

    public IReadOnlyList<ResultRow> Rows { get; }

    public ICommand OpenBrowserCommand { get; }

    public ICommand OpenLogCommand { get; }

    public ICommand RetryCommand { get; }

    /// <summary>
    /// Opens the target with the shell's default handler, so an address opens in a browser and a
    /// file path in its associated program. An empty target does nothing.
    /// </summary>
    private static void OpenShell(string Target)
    {
        if (Target.Length > 0)
        {
            Process.Start(new ProcessStartInfo(Target) { UseShellExecute = true });
        }
    }
}
