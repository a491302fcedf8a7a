/*
 * WPF user control code-behind whose constructor only calls InitializeComponent to build its
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lanvonex.Setup.Wizard.Hosting;

public partial class HostingView : System.Windows.Controls.UserControl
{
    public HostingView() => InitializeComponent();
}
