/*
 * Welcome screen cases, three action states plus Offline and InvalidCode, with no Repair.
 */
namespace Lanvonex.Setup.Wizard.Welcome;

public enum WelcomeKind { Install, Update, UpToDate, Offline, InvalidCode }
