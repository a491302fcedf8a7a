using System.Windows;
using System.Windows.Controls;

namespace Lanvonex.Setup.Wizard.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// <see cref="PasswordBox.Password"/> no es bindeable; sincronizamos con la ViewModel en cada cambio.
    /// </summary>
    private void OnPfxPasswordChanged(object Sender, RoutedEventArgs Args)
    {
        // Dropped silently unless DataContext is a SettingsViewModel; the password flows only from
        // view to view model.
        if (DataContext is SettingsViewModel ViewModel)
            ViewModel.PfxPassword = PfxPasswordBox.Password;
    }
}
