/*
 * Puts keyboard focus on whichever code box is visible once the view loads.
 */
using System.Windows.Controls;

namespace Lanvonex.Setup.Wizard.Welcome;

public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
            (CodeInstall.IsVisible ? CodeInstall : CodeRenew).Focus();
    }
}
