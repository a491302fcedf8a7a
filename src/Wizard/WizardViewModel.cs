/*
 * Holds the wizard's shared state and performs its navigation. That state is the engine, the
 * latest inspection, the choices pages make (hosting mode, installation code, settings) and the
 * page shown. Each navigation method first rebuilds the step indicator from the action and the
 * active step name. It then hands a new page to ShowAsync, which sets Current and awaits the
 * page's EnterAsync. StartAsync or RefreshInspectionAsync must load Inspection before any run
 * starts, since every plan takes its package version.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Lanvonex.Setup.Engine;
using Lanvonex.Setup.Mvvm;
using Lanvonex.Setup.Wizard.Hosting;
using Lanvonex.Setup.Wizard.Progress;
using Lanvonex.Setup.Wizard.Result;
using Lanvonex.Setup.Wizard.Settings;
using Lanvonex.Setup.Wizard.Uninstall;
using Lanvonex.Setup.Wizard.Welcome;

namespace Lanvonex.Setup.Wizard;

/// <summary>Sihirbazın durumu. Sayfalar kendi ViewModel'lerini üretip pencereyi açır;
/// pencere Current değiştikçe aktif UserControl'ü basar.</summary>
public sealed class WizardViewModel : ObservableObject
{
    /// <summary>
    /// Names here must match the Active names passed to SetSteps; a name missing from the list
    /// lights no step.
    /// </summary>
    private static readonly string[] InstallSteps = { "Karşılama", "Barındırma", "Ayarlar", "Kurulum", "Bitti" };
    private static readonly string[] UpdateSteps = { "Karşılama", "Güncelleme", "Bitti" };

    private readonly ISetupEngine Engine_;
    private string Title_ = "LanvonexWorks Kurulumu";
    /// <summary>
    /// Starts as the setup assembly's version and is replaced by the package version once an
    /// inspection loads.
    /// </summary>
    private string Version_;
    private PageViewModel? Current_;
    private double WindowHeight_ = 480;

    public WizardViewModel(ISetupEngine Engine)
    {
        Engine_ = Engine;
        Version_ = typeof(WizardViewModel).Assembly.GetName().Version?.ToString(3) ?? "";
        // Enabled when no page is shown or the page allows closing. A page reporting CanClose
        // false, such as a running uninstall, disables it.
        CloseCommand = new RelayCommand(Close, () => Current?.CanClose != false);
    }

    public ISetupEngine Engine => Engine_;
    public string Title { get => Title_; private set => Set(ref Title_, value); }
    public string Version { get => Version_; private set => Set(ref Version_, value); }
    public bool ShowSteps => Steps.Count > 0;

    public PageViewModel? Current
    {
        get => Current_;
        private set
        {
            // Refreshing on a page change lets command availability, CloseCommand's included, be
            // re-read for the new page.
            if (Set(ref Current_, value))
                RelayCommand.Refresh();
        }
    }

    public double WindowHeight { get => WindowHeight_; set => Set(ref WindowHeight_, value); }

    public ICommand CloseCommand { get; }

    public ObservableCollection<StepIndicatorItem> Steps { get; } = new();

    public SetupInspection Inspection { get; private set; } = null!;
    public HostingMode SelectedMode { get; set; }
    public string InstallationCode { get; set; } = "";
    public InstallSettings? Settings { get; private set; }

    /// <summary>Uygulama bu sihirbazla başlar.</summary>
    public async Task StartAsync(bool Uninstall)
    {
        if (Uninstall)
        {
            // Steps is not filled on this path, so no step indicator is built for uninstall.
            Title = "LanvonexWorks Kaldırma";
            // UninstallAsync works on the folder and mode that InspectAsync reads from the record.
            Inspection = await Engine_.InspectAsync(CancellationToken.None);
            await ShowAsync(new UninstallViewModel(this));
        }
        else
        {
            await RefreshInspectionAsync();
        }
    }

    public async Task RefreshInspectionAsync()
    {
        Inspection = await Engine_.InspectAsync(CancellationToken.None);
        Version = Inspection.PackageVersion.ToString(3);
        SetSteps(Inspection.Action, "Karşılama");
        await ShowAsync(new WelcomeViewModel(this, Inspection));
    }

    public Task ShowHostingAsync()
    {
        SetSteps(SetupAction.Install, "Barındırma");
        return ShowAsync(new HostingViewModel(this));
    }

    public Task ShowSettingsAsync()
    {
        SetSteps(SetupAction.Install, "Ayarlar");
        return ShowAsync(new SettingsViewModel(this));
    }

    public Task StartInstallAsync(InstallSettings Settings)
    {
        this.Settings = Settings;
        return StartRunAsync(new SetupPlan(SetupAction.Install, Inspection.PackageVersion, Settings));
    }

    public Task StartUpdateAsync(SetupAction Action)
        => StartRunAsync(new SetupPlan(Action, Inspection.PackageVersion, null));

    /// <summary>
    /// Runs the same plan again, its settings included.
    /// </summary>
    public Task RetryAsync(SetupPlan Plan) => StartRunAsync(Plan);

    private Task StartRunAsync(SetupPlan Plan)
    {
        // Install shows Kurulum as active. Update and Repair share the shorter list and show
        // Güncelleme.
        SetSteps(Plan.Action, Plan.Action == SetupAction.Install ? "Kurulum" : "Güncelleme");
        return ShowAsync(new ProgressViewModel(this, Plan));
    }

    public Task ShowResultAsync(SetupPlan Plan, SetupResult Result)
    {
        // A cancelled run closes the application instead of showing a result page.
        if (Result.Outcome == SetupOutcome.Cancelled)
        {
            Close();
            return Task.CompletedTask;
        }
        SetSteps(Plan.Action, "Bitti");
        return ShowAsync(new ResultViewModel(this, Plan, Result));
    }

    /// <summary>
    /// Shuts down the whole WPF application, not just this window.
    /// </summary>
    public void Close() => System.Windows.Application.Current.Shutdown();

    private async Task ShowAsync(PageViewModel Page)
    {
        Current = Page;
        // Current is set before EnterAsync so the view can show the page while it loads. The
        // refresh afterwards picks up state the page changed while entering.
        await Page.EnterAsync();
        RelayCommand.Refresh();
    }

    private void SetSteps(SetupAction Action, string Active)
    {
        // Any other action yields an empty list, which clears the indicator and makes ShowSteps
        // false.
        string[] Names = Action switch
        {
            SetupAction.Install => InstallSteps,
            SetupAction.Update or SetupAction.Repair => UpdateSteps,
            _ => Array.Empty<string>(),
        };
        Steps.Clear();
        // Steps before the active one are marked done. For Install with Ayarlar the index is 2, so
        // Karşılama and Barındırma are done, Ayarlar is active, and Kurulum and Bitti are neither.
        // A name that is not found gives -1 and leaves every step plain.
        int ActiveIndex = Array.IndexOf(Names, Active);
        for (int I = 0; I < Names.Length; I++)
            Steps.Add(new StepIndicatorItem(Names[I], I == ActiveIndex, I < ActiveIndex));
        // ShowSteps reads Steps.Count but has no notification of its own, so it is raised after
        // each rebuild.
        Raise(nameof(ShowSteps));
    }
}
