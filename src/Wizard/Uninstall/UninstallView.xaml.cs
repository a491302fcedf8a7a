using System.Windows.Controls;

namespace Lanvonex.Setup.Wizard.Uninstall;

public partial class UninstallView : UserControl
{
    public UninstallView()
    {
        // Loads the layout from UninstallView.xaml.
        InitializeComponent();
    }
}
