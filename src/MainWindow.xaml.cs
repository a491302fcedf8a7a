/*
 * The window uses the wizard model as its data context and resizes when WindowHeight changes. It
 * cancels closing while the current step's CanClose is false, and allows closing when there is no
 * current step.
 */
using System.Windows;
using Lanvonex.Setup.Wizard;

namespace Lanvonex.Setup;

public partial class MainWindow : Window
{
    public MainWindow(WizardViewModel Model)
    {
        InitializeComponent();
        DataContext = Model;

        Model.PropertyChanged += (_, E) =>
        {
            if (E.PropertyName == nameof(WizardViewModel.WindowHeight))
            {
                Height = Model.WindowHeight;
            }
        };

        Closing += (_, E) =>
        {
            E.Cancel = !(Model.Current?.CanClose ?? true);
        };
    }
}
