/*
 * Collects install settings: folder, port, and an optional PFX certificate with its password. Each
 * port edit starts an asynchronous free-port check whose result sets or clears a warning. The
 * install command stays disabled while the port is invalid, a check is pending, the port is taken,
 * or the certificate section is open without a file. Installing packs the current values into
 * InstallSettings and hands them to the wizard.
 */
using System.Windows.Input;
using Microsoft.Win32;
using Lanvonex.Setup.Engine;
using Lanvonex.Setup.Mvvm;

namespace Lanvonex.Setup.Wizard.Settings;

public sealed class SettingsViewModel : PageViewModel
{
    private const int SuggestedPort = 5189;

    private string Folder_ = SetupPaths.DefaultRoot;
    private string PortText_ = "80";
    private bool PortBusy_;
    private string? PortWarning_;
    private bool PfxOpen_;
    private string PfxPath_ = "";
    private string PfxPassword_ = "";

    public SettingsViewModel(WizardViewModel Wizard) : base(Wizard)
    {
        BrowseFolderCommand = new RelayCommand(BrowseFolder);
        BrowsePfxCommand = new RelayCommand(BrowsePfx);
        UseSuggestedPortCommand = new RelayCommand(() => PortText = SuggestedPort.ToString());
        TogglePfxCommand = new RelayCommand(() => PfxOpen = !PfxOpen);

        ICommand Geri = new RelayCommand(() => Wizard.ShowHostingAsync());
        ICommand Kur = new RelayCommand(() => InstallAsync(), () =>
            Port.HasValue && !PortBusy_ && !HasPortWarning && (!PfxOpen_ || PfxPath_.Length > 0));

        Buttons =
        [
            new WizardButton("Geri", Geri, false),
            new WizardButton("Kur", Kur, true),
            new WizardButton("Vazgeç", new RelayCommand(() => Wizard.Close())),
        ];
    }

    public string Folder
    {
        get => Folder_;
        set => Set(ref Folder_, value);
    }

    public string PortText
    {
        get => PortText_;
        set
        {
            if (Set(ref PortText_, value))
            {
                // Not awaited, so several checks can overlap while the user types; CheckPortAsync
                // drops results for text that has since changed.
                _ = CheckPortAsync();
            }
        }
    }

    /// <summary>
    /// Accepts 1 to 65535; text such as "0", "70000" or "abc" yields null. Leading zeros parse, so
    /// "080" is port 80.
    /// </summary>
    public int? Port => int.TryParse(PortText_, out var Parsed) && Parsed is > 0 and < 65536 ? Parsed : null;

    public string? PortWarning
    {
        get => PortWarning_;
        private set
        {
            if (Set(ref PortWarning_, value))
            {
                Raise(nameof(HasPortWarning));
            }
        }
    }

    public bool HasPortWarning => PortWarning_ is not null;

    public string SuggestedPortLabel => $"{SuggestedPort}'u kullan";

    public bool PfxOpen
    {
        get => PfxOpen_;
        set
        {
            // Kur's condition reads PfxOpen_ and PfxPath_, so both setters refresh the commands.
            if (Set(ref PfxOpen_, value))
            {
                RelayCommand.Refresh();
            }
        }
    }

    public string PfxPath
    {
        get => PfxPath_;
        set
        {
            if (Set(ref PfxPath_, value))
            {
                RelayCommand.Refresh();
            }
        }
    }

    public string PfxPassword
    {
        get => PfxPassword_;
        set => Set(ref PfxPassword_, value);
    }

    public ICommand BrowseFolderCommand { get; }

    public ICommand BrowsePfxCommand { get; }

    public ICommand UseSuggestedPortCommand { get; }

    public ICommand TogglePfxCommand { get; }

    /// <summary>
    /// Checks the default port as soon as the page is shown, before any edit.
    /// </summary>
    public override Task EnterAsync() => CheckPortAsync();

    private async Task CheckPortAsync()
    {
        var Port = this.Port;

        // An invalid port clears any warning; the missing port alone keeps Kur disabled.
        if (!Port.HasValue)
        {
            PortWarning = null;
            return;
        }

        // Set on the field without a change event; commands see it through the refresh at the end.
        PortBusy_ = true;
        var Free = await Wizard.Engine.IsPortFreeAsync(Port.Value, CancellationToken.None);

        // Apply the result only if the text still parses to the same port. A slower, older check
        // must not overwrite the warning for a newer entry, nor end its busy state.
        if (Port == this.Port)
        {
            PortBusy_ = false;
            PortWarning = Free ? null : $"{Port} portu başka bir uygulama tarafından kullanılıyor.";
        }

        RelayCommand.Refresh();
    }

    /// <summary>
    /// Port!.Value relies on Kur's condition, which enables this only when Port has a value. The
    /// PFX path and password are passed only while the certificate section is open, otherwise null,
    /// and the folder is trimmed.
    /// </summary>
    private Task InstallAsync()
    {
        var Settings = new InstallSettings(
            Folder_.Trim(),
            Port!.Value,
            Wizard.SelectedMode,
            PfxOpen_ ? PfxPath_ : null,
            PfxOpen_ ? PfxPassword_ : null,
            Wizard.InstallationCode);

        return Wizard.StartInstallAsync(Settings);
    }

    private void BrowseFolder()
    {
        // The dialog starts at the current folder; cancelling it leaves Folder unchanged.
        var Dialog = new OpenFolderDialog
        {
            Title = "Kurulum klasörü",
            InitialDirectory = Folder_,
        };

        if (Dialog.ShowDialog() == true)
        {
            Folder = Dialog.FolderName;
        }
    }

    private void BrowsePfx()
    {
        var Dialog = new OpenFileDialog
        {
            Title = "Sertifika dosyası",
            Filter = "PFX sertifikası (*.pfx)|*.pfx|Tüm dosyalar (*.*)|*.*",
        };

        if (Dialog.ShowDialog() == true)
        {
            PfxPath = Dialog.FileName;
        }
    }
}
