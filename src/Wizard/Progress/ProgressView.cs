/*
 * WPF user control code-behind; construction just runs InitializeComponent to load its markup.
 */
using System;

namespace Lanvonex.Setup.Wizard.Progress;

public partial class ProgressView : System.Windows.Controls.UserControl
{
    public ProgressView() => InitializeComponent();
}
