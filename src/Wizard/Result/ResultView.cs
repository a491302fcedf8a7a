/*
 * WPF user control code-behind whose constructor only runs InitializeComponent.
 */
namespace Lanvonex.Setup.Wizard.Result;

public partial class ResultView : System.Windows.Controls.UserControl
{
    public ResultView() => InitializeComponent();
}
