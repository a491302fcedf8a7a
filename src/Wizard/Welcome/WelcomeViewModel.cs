/*
 * Builds the welcome page from the engine's inspection. It picks one of five situations and sets
 * the buttons for it. For a fresh install or a rejected stored code, it takes an installation code
 * from the user. The code is checked through the engine before it is stored on the wizard and the
 * flow moves on to hosting or to an update. While that check runs, Busy_ disables every command
 * gated on it.
 */
using System.Globalization;
using System.Windows.Input;
using Lanvonex.Setup.Engine;
using Lanvonex.Setup.Mvvm;

namespace Lanvonex.Setup.Wizard.Welcome;

public sealed class WelcomeViewModel : PageViewModel
{
    private readonly SetupInspection Inspection_;
    private WelcomeKind Kind_;
    private string Code_ = "";
    private string? CodeError_;
    private bool Busy_;

    public WelcomeViewModel(WizardViewModel Wizard, SetupInspection Inspection) : base(Wizard)
    {
        Inspection_ = Inspection;
        // The first match wins. An unreachable package gives Offline even when a product is
        // installed. An installed product whose stored code fails gives InvalidCode before any
        // update check. With a product installed, a valid code and Action Update, the result is
        // Update; with any other action it is UpToDate.
        Kind_ = Inspection is { PackageReachable: false } ? WelcomeKind.Offline
            : Inspection.Installed is null ? WelcomeKind.Install
            : !Inspection.StoredCodeValid ? WelcomeKind.InvalidCode
            : Inspection.Action == SetupAction.Update ? WelcomeKind.Update
            : WelcomeKind.UpToDate;

        if (Kind_ == WelcomeKind.InvalidCode)
        {
            // The rejected stored code is prefilled so the user can correct it. The error stays
            // until Code changes.
            Code_ = Inspection.StoredCode ?? "";
            CodeError_ = "Bu kod tanınmadı. Portal hesabınızdaki güncel kodu girin.";
        }

        // Install and Continue also need a non-empty code. Every command except Close is off while
        // a validation runs.
        InstallCommand = new RelayCommand(() => InstallAsync(), () => !Busy_ && Code.Length > 0);
        UpdateCommand = new RelayCommand(() => Wizard.StartUpdateAsync(SetupAction.Update), () => !Busy_);
        RepairCommand = new RelayCommand(() => Wizard.StartUpdateAsync(SetupAction.Repair), () => !Busy_);
        ContinueCommand = new RelayCommand(() => ContinueWithNewCodeAsync(), () => !Busy_ && Code.Length > 0);
        RetryCommand = new RelayCommand(() => Wizard.RefreshInspectionAsync(), () => !Busy_);
        CloseCommand = new RelayCommand(Wizard.Close, null);
        // Its CanExecute is always false, so the Geri button on the install page is never enabled.
        BackCommand = new RelayCommand(() => { }, () => false);

        // InvalidCode falls to the default arm, which continues with the newly entered code.
        Buttons = Kind_ switch
        {
            WelcomeKind.Install => new[]
            {
                new WizardButton("Geri", BackCommand, false),
                new WizardButton("Kur", InstallCommand, true),
                new WizardButton("Vazgeç", CloseCommand, false),
            },
            WelcomeKind.Update => new[]
            {
                new WizardButton("Güncelle", UpdateCommand, true),
                new WizardButton("Vazgeç", CloseCommand, false),
            },
            WelcomeKind.UpToDate => new[]
            {
                new WizardButton("Onar", RepairCommand, false),
                new WizardButton("Kapat", CloseCommand, true),
            },
            WelcomeKind.Offline => new[]
            {
                new WizardButton("Yeniden dene", RetryCommand, true),
                new WizardButton("Kapat", CloseCommand, false),
            },
            _ => new[]
            {
                new WizardButton("Devam", ContinueCommand, true),
                new WizardButton("Vazgeç", CloseCommand, false),
            },
        };
    }

    public WelcomeKind Kind => Kind_;

    /// <summary>
    /// Shows three components, for example 2.4.1.
    /// </summary>
    public string PackageVersion => Inspection_.PackageVersion.ToString(3);
    public string InstalledVersion => Inspection_.Installed?.Version.ToString(3) ?? "";
    public string Folder => Inspection_.Installed?.Folder ?? SetupPaths.DefaultRoot;

    public string HostingSummary
    {
        get
        {
            // Returns empty when nothing is installed. The running or stopped suffix appears only
            // on the UpToDate page.
            if (Inspection_.Installed is not { } Current) return "";
            string Label = Current.Mode == HostingMode.WindowsService ? "Windows servisi (LanvonexServer)" : "IIS";
            return Kind_ == WelcomeKind.UpToDate ? $"{Label} · {(Current.ServerRunning ? "çalışıyor" : "durmuş")}" : Label;
        }
    }

    public string? InstalledNote => Inspection_.Installed?.Note;

    public string OfflineHeading => "surum.vendor.example'a ulaşılamadı";

    public string OfflineParagraph => "Kurulum paketi indirilemiyor. Sunucunun internet erişimini ve güvenlik duvarı/vekil sunucu ayarlarını denetleyip yeniden deneyin — LanvonexWorks kurulum ve lisans için surum.vendor.example ile lisans.vendor.example adreslerine erişim ister.";

    public string LastUpdated
        => Inspection_.Installed?.LastUpdated?.ToString("d MMM yyyy, HH:mm", new CultureInfo("tr-TR")) ?? "—";

    public string Code
    {
        get => Code_;
        set
        {
            // Input is trimmed and upper-cased before it is stored, so " ab12 " becomes "AB12".
            // The error is cleared and commands are re-checked only when that normalized value
            // differs, so adding only surrounding spaces changes nothing.
            if (Set(ref Code_, value.Trim().ToUpperInvariant()))
            {
                CodeError = null;
                RelayCommand.Refresh();
            }
        }
    }

    public string? CodeError
    {
        get => CodeError_;
        private set
        {
            // HasCodeError is derived from this field, so it is raised with it.
            if (Set(ref CodeError_, value))
                Raise(nameof(HasCodeError));
        }
    }

    public bool HasCodeError => CodeError_ != null;

    public ICommand InstallCommand { get; }
    public ICommand UpdateCommand { get; }
    public ICommand RepairCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand BackCommand { get; }

    private async Task InstallAsync()
    {
        // A rejected code leaves the user on this page with CodeError set.
        if (!await ValidateCodeAsync()) return;
        // The code is kept on the wizard because the next page replaces this one.
        Wizard.InstallationCode = Code;
        await Wizard.ShowHostingAsync();
    }

    private async Task ContinueWithNewCodeAsync()
    {
        if (!await ValidateCodeAsync()) return;
        Wizard.InstallationCode = Code;
        // Unlike a fresh install, a corrected code goes straight to an update run and skips the
        // hosting and settings pages.
        await Wizard.StartUpdateAsync(SetupAction.Update);
    }

    private async Task<bool> ValidateCodeAsync()
    {
        // Setting Busy_ and refreshing disables the busy-gated commands, so a second click cannot
        // start another check.
        Busy_ = true;
        RelayCommand.Refresh();
        try
        {
            CodeCheck Result = await Wizard.Engine.ValidateCodeAsync(Code, CancellationToken.None);
            // A rejection that has no message falls back to a generic text.
            CodeError = Result.Valid ? null : Result.Message ?? "Bu kod tanınmadı.";
            return Result.Valid;
        }
        finally
        {
            // This runs even when the engine call throws, so the buttons never stay disabled. The
            // exception still reaches the caller.
            Busy_ = false;
            RelayCommand.Refresh();
        }
    }
}
