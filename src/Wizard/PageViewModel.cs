using Lanvonex.Setup.Mvvm;

namespace Lanvonex.Setup.Wizard;

/// <summary>
/// One wizard page: its buttons, an optional footer note, whether the window may close, and the
/// work it starts when it is shown.
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    private IReadOnlyList<WizardButton> Buttons_ = [];
    private string? FooterNote_;

    protected PageViewModel(WizardViewModel Wizard) => this.Wizard = Wizard;

    protected WizardViewModel Wizard { get; }

    public IReadOnlyList<WizardButton> Buttons
    {
        get => Buttons_;
        protected set => Set(ref Buttons_, value);
    }

    public string? FooterNote
    {
        get => FooterNote_;
        protected set => Set(ref FooterNote_, value);
    }

    public virtual bool CanClose => true;

    /// <summary>
    /// Called by WizardViewModel once the page is current.
    /// </summary>
    public virtual Task EnterAsync() => Task.CompletedTask;
}
