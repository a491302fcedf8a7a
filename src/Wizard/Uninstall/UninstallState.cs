namespace Lanvonex.Setup.Wizard.Uninstall;

/// <summary>
/// Steps run in order: Confirm, Running, Done.
/// </summary>
public enum UninstallState { Confirm, Running, Done }
