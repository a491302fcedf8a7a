using System.Windows;
using Lanvonex.Setup.Wizard;

namespace Lanvonex.Setup;

public partial class MainWindow : Window
{
    public MainWindow(WizardViewModel Args)
    {
        InitializeComponent();
        DataContext = Args;

        Args.PropertyChanged += (_, E) =>
        {
            if (E.PropertyName == nameof(WizardViewModel.WindowHeight))
            {
                // The window height follows the view model.
                Height = Args.WindowHeight;
            }
        };

        Closing += (_, E) =>
        {
            // Closing is blocked while the current page forbids it. With no current page, closing
            // is allowed.
            E.Cancel = !(Args.Current?.CanClose ?? true);
        };
    }
}
