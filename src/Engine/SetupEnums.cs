/*
 * Shared vocabularies for the inspected action, final outcome, run phase, hosting mode and
 * per-step state.
 */
namespace Lanvonex.Setup.Engine;

public enum SetupAction { Install, Update, Repair, UpToDate }

public enum SetupOutcome { Installed, Updated, RolledBack, Cancelled, Failed }

public enum SetupPhase { Running, RollingBack }

public enum HostingMode { WindowsService, Iis }

public enum StepState { Pending, Running, Done }
