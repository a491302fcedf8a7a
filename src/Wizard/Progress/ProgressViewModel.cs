/*
 * Runs a setup plan, shows its progress step by step, then hands the outcome to the result page.
 * The engine's step list seeds the rows. Each progress report goes through Apply, which updates or
 * adds the matching row and tracks whether the running step may be cancelled. The first rollback
 * report switches the page into rollback mode. Cancelling only signals the token passed to the
 * engine; the run decides when to stop.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Lanvonex.Setup.Engine;
using Lanvonex.Setup.Mvvm;

namespace Lanvonex.Setup.Wizard.Progress;

public sealed class ProgressViewModel : PageViewModel
{
    private readonly SetupPlan Plan_;

    private string Title_;
    private string Subtitle_;
    private string BottomNote_;
    private bool RollingBack_;

    private readonly CancellationTokenSource Cancellation_ = new();

    /// <summary>
    /// Mirrors the running step's Cancellable flag; it starts true so cancelling is possible before
    /// the first report.
    /// </summary>
    private bool CurrentCancellable_ = true;

    public ObservableCollection<ProgressStepItem> Steps { get; } = [];

    public ProgressViewModel(WizardViewModel Wizard, SetupPlan Plan) : base(Wizard)
    {
        Plan_ = Plan;

        Title_ = Plan.Action == SetupAction.Install ? "Kuruluyor" : "Güncelleniyor";
        Subtitle_ = "Bu pencereyi kapatmayın. Yaklaşık 2 dakika sürer.";
        BottomNote_ = "Bir sorun çıkarsa değişiklikler geri alınır; bu makinede çalışan bir şey bozulmaz.";

        foreach (var Definition in Wizard.Engine.DescribeSteps(Plan))
        {
            Steps.Add(new ProgressStepItem(Definition.StepId, Definition.Title));
        }

        // Cancel is offered only while not rolling back, while the running step allows it and
        // before any cancellation is requested, so a second click is not possible.
        CancelCommand = new RelayCommand(
            Cancel,
            () => !RollingBack_ && CurrentCancellable_ && !Cancellation_.IsCancellationRequested);

        Buttons = [new WizardButton("Vazgeç", CancelCommand)];
    }

    public string Title
    {
        get => Title_;
        private set => Set(ref Title_, value);
    }

    public string Subtitle
    {
        get => Subtitle_;
        private set => Set(ref Subtitle_, value);
    }

    public string BottomNote
    {
        get => BottomNote_;
        private set => Set(ref BottomNote_, value);
    }

    public bool RollingBack
    {
        get => RollingBack_;
        private set => Set(ref RollingBack_, value);
    }

    public ICommand CancelCommand { get; }

    public override bool CanClose => false;

    public override async Task EnterAsync()
    {
        // Progress<T> captures the synchronization context current when it is created, so Apply
        // runs on the context that called EnterAsync, not on the engine's threads. The result page
        // follows once RunAsync returns an outcome.
        var Outcome = await Wizard.Engine.RunAsync(Plan_, new Progress<SetupStepProgress>(Apply), Cancellation_.Token);

        await Wizard.ShowResultAsync(Plan_, Outcome);
    }

    private void Cancel()
    {
        Cancellation_.Cancel();
        // During an install a waiting note is shown; for an update the footer is cleared. The
        // refresh lets the cancel condition see the requested token.
        FooterNote = Plan_.Action == SetupAction.Install ? "Vazgeçildi; bekleyin..." : null;
        RelayCommand.Refresh();
    }

    private void Apply(SetupStepProgress Report)
    {
        // This is checked before the row lookup. EnterRollback empties Steps, so the first
        // rollback report finds no row and adds a fresh one for its own step.
        if (Report.Phase == SetupPhase.RollingBack && !RollingBack_)
        {
            EnterRollback();
        }

        var Item = Steps.FirstOrDefault(X => X.StepId == Report.StepId);

        if (Item is null)
        {
            Item = new ProgressStepItem(Report.StepId, Report.Title);
            Steps.Add(Item);
        }

        Item.Apply(Report);

        if (Report.State == StepState.Running)
        {
            // Only Running reports change cancellability and the footer; other states leave the
            // last running step's values in place.
            CurrentCancellable_ = Report.Cancellable;
            FooterNote = RollingBack_
                ? "Geri alma durdurulamaz."
                : Report.Cancellable ? null : "Bu adım kesilemez; bittiğinde vazgeçebilirsiniz.";

            if (Report.LongNote is not null)
            {
                Subtitle = "Bu pencereyi kapatmayın.";
            }
        }

        RelayCommand.Refresh();
    }

    private void EnterRollback()
    {
        RollingBack = true;

        Title = "Geri alınıyor";

        // Version.ToString(3) gives major.minor.build, e.g. 2.4.1. With no inspection or no
        // installed product, a fallback word is used instead.
        var Previous = Wizard.Inspection?.Installed?.Version.ToString(3) ?? "önceki";

        Subtitle = Cancellation_.IsCancellationRequested
            ? "Vazgeçtiniz. Yapılan değişiklikler geri alınıyor; işlem bittiğinde " + Previous + " sürümü yeniden çalışır halde olacak."
            : "Bir sorun çıktı. Yapılan değişiklikler geri alınıyor; işlem bittiğinde " + Previous + " sürümü yeniden çalışır halde olacak.";

        BottomNote = "config.lanvonex ve veritabanlarınıza hiç dokunulmadı. Kesinti saniyelerle ölçülür.";
        FooterNote = "Geri alma durdurulamaz.";

        Steps.Clear();
    }
}

/// <summary>
/// One row of the progress list, found by StepId, with every other field replaced from each report
/// for that step.
/// </summary>
public sealed class ProgressStepItem : ObservableObject
{
    private readonly string StepId_;
    private string Title_;
    private StepState State_;
    private string Detail_;
    private double Percent_;
    private bool Indeterminate_;
    private string? LongNote_;

    public ProgressStepItem(string StepId, string Title)
    {
        StepId_ = StepId;
        Title_ = Title;
    }

    public string StepId => StepId_;

    public string Title
    {
        get => Title_;
        private set => Set(ref Title_, value);
    }

    public StepState State
    {
        get => State_;
        private set => Set(ref State_, value);
    }

    public string Detail
    {
        get => Detail_;
        private set => Set(ref Detail_, value);
    }

    public double Percent
    {
        get => Percent_;
        private set => Set(ref Percent_, value);
    }

    public bool Indeterminate
    {
        get => Indeterminate_;
        private set => Set(ref Indeterminate_, value);
    }

    public string? LongNote
    {
        get => LongNote_;
        private set => Set(ref LongNote_, value);
    }

    public void Apply(SetupStepProgress Report)
    {
        Title = Report.Title;
        State = Report.State;
        Detail = Report.Detail;
        // A missing percent becomes 0. Every field is overwritten, so a report without a LongNote
        // clears an earlier one.
        Percent = Report.Percent ?? 0;
        Indeterminate = Report.Indeterminate;
        LongNote = Report.LongNote;
    }
}
