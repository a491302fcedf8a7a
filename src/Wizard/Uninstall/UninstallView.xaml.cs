using System.Windows.Controls;

namespace Lanvonex.Setup.Wizard.Uninstall;

public partial class UninstallView : UserControl
{
    public UninstallView()
    {
        // Loads the XAML, which holds only an empty Grid, so this view shows nothing itself.
        InitializeComponent();
    }
}
