namespace Lanvonex.Setup.Wizard.Uninstall;

/// <summary>
/// Steps run in order: Confirm, Running, then Done, or Failed when the engine throws.
/// </summary>
public enum UninstallState { Confirm, Running, Done, Failed }
