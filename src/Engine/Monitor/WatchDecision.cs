namespace Lanvonex.Setup.Engine.Monitor;

/// <summary>
/// Exhausted means no further automatic restarts are attempted.
/// </summary>
public enum WatchDecision { None, Restart, Exhausted }
