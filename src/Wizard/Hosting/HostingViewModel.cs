/*
 * Backs the hosting page, where the user picks a Windows service or IIS, and lists IIS
 * prerequisites once IIS is chosen. The choice starts from the wizard's mode and is written back
 * to it only by the forward command, just before the settings page is shown. The back command
 * re-runs the wizard's inspection instead.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Lanvonex.Setup.Engine;
using Lanvonex.Setup.Mvvm;

namespace Lanvonex.Setup.Wizard.Hosting;

public sealed class HostingViewModel : PageViewModel
{
    private bool IsIis_;

    public ObservableCollection<IisPrerequisite> Prerequisites { get; } = [];

    public HostingViewModel(WizardViewModel Wizard) : base(Wizard)
    {
        // Assigned to the field directly, so no change event fires and no prerequisite load starts
        // here; EnterAsync does that load.
        IsIis_ = Wizard.SelectedMode == HostingMode.Iis;

        SelectServiceCommand = new RelayCommand(() => IsIis = false);
        SelectIisCommand = new RelayCommand(() => IsIis = true);

        ICommand Geri = new RelayCommand(() => Wizard.RefreshInspectionAsync());

        ICommand Ileri = new RelayCommand(() =>
        {
            Wizard.SelectedMode = IsIis_ ? HostingMode.Iis : HostingMode.WindowsService;
            Wizard.ShowSettingsAsync();
        });

        Buttons =
        [
            new WizardButton("Geri", Geri, false),
            new WizardButton("İleri", Ileri, true),
            new WizardButton("Vazgeç", new RelayCommand(() => Wizard.Close())),
        ];
    }

    public bool IsIis
    {
        get => IsIis_;
        set
        {
            if (Set(ref IsIis_, value))
            {
                Raise(nameof(IsService));

                // The load is not awaited and runs only while the list is empty, so a check that
                // returned no items is tried again on each later switch to IIS.
                if (value && Prerequisites.Count == 0)
                {
                    _ = LoadPrerequisitesAsync();
                }
            }
        }
    }

    public bool IsService => !IsIis_;

    public ICommand SelectServiceCommand { get; }

    public ICommand SelectIisCommand { get; }

    public override async Task EnterAsync()
    {
        if (IsIis_)
        {
            await LoadPrerequisitesAsync();
        }
    }

    private async Task LoadPrerequisitesAsync()
    {
        var Found = await Wizard.Engine.CheckIisPrerequisitesAsync(CancellationToken.None);

        Prerequisites.Clear();

        foreach (var Item in Found)
        {
            Prerequisites.Add(Item);
        }
    }
}
