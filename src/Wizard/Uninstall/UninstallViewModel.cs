/*
 * Drives the uninstall page: it lists what will be removed and what is kept, runs the engine's
 * uninstall when the user confirms, and shows progress for each step as it runs. State is set to
 * Running when the run starts, then to Done or Failed, and the footer buttons are swapped to
 * match. The listed paths come from the inspection the wizard loads before this page is shown.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Lanvonex.Setup.Engine;
using Lanvonex.Setup.Mvvm;
using Lanvonex.Setup.Wizard.Progress;

namespace Lanvonex.Setup.Wizard.Uninstall;

public sealed class UninstallViewModel : PageViewModel
{
    private UninstallState State_;

    public UninstallViewModel(WizardViewModel Wizard) : base(Wizard)
    {
        // With nothing installed, the listed paths fall back to the default root.
        string Root = Wizard.Inspection?.Installed?.Folder ?? SetupPaths.DefaultRoot;
        Removed = new[]
        {
            Path.Combine(Root, "app"),
            Path.Combine(Root, "worker"),
            "LanvonexServer servisi",
            "LanvonexWorker servisi",
            "LanvonexMonitor servisi",
        };
        Kept = new[]
        {
            "Veritabanları",
            Path.Combine(Root, "config.lanvonex"),
            Path.Combine(Root, "keys"),
            Path.Combine(Root, "yedek"),
            Path.Combine(Root, "log"),
        };
        ICommand Close = new RelayCommand(Wizard.Close, null);
        Buttons = new[]
        {
            new WizardButton("Kaldır", new RelayCommand(() => RunAsync(), null), true),
            new WizardButton("Vazgeç", Close, false),
        };
        CloseButtons = new[] { new WizardButton("Kapat", Close, true) };
    }

    public UninstallState State
    {
        get => State_;
        private set
        {
            // Set reports whether the value changed. The three flags read State_ and have no
            // notification of their own, so they are raised only after a real change.
            if (Set(ref State_, value))
            {
                Raise(nameof(IsConfirm));
                Raise(nameof(IsRunning));
                Raise(nameof(IsDone));
            }
        }
    }

    public bool IsConfirm => State_ == UninstallState.Confirm;
    public bool IsRunning => State_ == UninstallState.Running;
    public bool IsDone => State_ == UninstallState.Done;

    public IReadOnlyList<string> Removed { get; }
    public IReadOnlyList<string> Kept { get; }

    public ObservableCollection<ProgressStepItem> Steps { get; } = new();

    /// <summary>
    /// The wizard's CloseCommand checks CanClose, so it stays disabled during a run.
    /// </summary>
    public override bool CanClose => State_ != UninstallState.Running;

    private IReadOnlyList<WizardButton> CloseButtons { get; }

    private async Task RunAsync()
    {
        State = UninstallState.Running;
        // Emptying the buttons stops Kaldır from starting a second run and Vazgeç from shutting
        // the application down mid-uninstall.
        Buttons = Array.Empty<WizardButton>();
        Wizard.WindowHeight = 230;
        RelayCommand.Refresh();
        try
        {
            // Progress<T> posts each report to the context captured when it is built. Here that is
            // the thread that started the run, so Apply changes the bound Steps collection on that
            // thread.
            await Wizard.Engine.UninstallAsync(new Progress<SetupStepProgress>(Apply), CancellationToken.None);
            State = UninstallState.Done;
        }
        catch (Exception E)
        {
            // A failed run still ends, so the window can be closed; the footer says why.
            FooterNote = "Kaldırma tamamlanamadı: " + E.Message;
            State = UninstallState.Failed;
        }
        // Both Done and Failed end with the single Kapat button.
        Buttons = CloseButtons;
        RelayCommand.Refresh();
    }

    private void Apply(SetupStepProgress Report)
    {
        // Rows are keyed by StepId. The first report for a step adds a row titled from that
        // report, and later reports update the same row in place.
        var Row = Steps.FirstOrDefault(X => X.StepId == Report.StepId);
        if (Row is null)
        {
            Row = new ProgressStepItem(Report.StepId, Report.Title);
            Steps.Add(Row);
        }
        Row.Apply(Report);
    }
}
