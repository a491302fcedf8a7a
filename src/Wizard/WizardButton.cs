/*
 * Holds a wizard button's caption, command and primary flag.
 */
using System.Windows.Input;
using System.Windows.Threading;

namespace Lanvonex.Setup.Wizard;

public sealed record WizardButton(string Text, ICommand Command, bool IsPrimary = false);
