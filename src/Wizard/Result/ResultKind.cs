/*
 * Same names as the first three SetupOutcome values, with no Cancelled or Failed kind.
 */
namespace Lanvonex.Setup.Wizard.Result;

public enum ResultKind { Installed, Updated, RolledBack }
