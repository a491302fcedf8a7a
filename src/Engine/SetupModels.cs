using System;

namespace Lanvonex.Setup.Engine;

/// <summary>What the machine holds. <c>null</c> means a fresh machine.</summary>
public sealed record InstalledState(
    Version Version,
    HostingMode Mode,
    string Folder,
    DateTimeOffset? LastUpdated,
    bool ServerRunning,
    string? Note = null);

/// <summary>
/// The outcome of looking at both sides &mdash; what is installed, and whether the package is
/// reachable &mdash; turned into the single action the screen acts on.
/// </summary>
/// <param name="StoredCode">The update password read from the machine, or <c>null</c>.</param>
/// <param name="StoredCodeValid">Whether the stored update password checked out.</param>
public sealed record SetupInspection(
    Version PackageVersion,
    InstalledState? Installed,
    bool PackageReachable,
    bool StoredCodeValid,
    string? StoredCode = null)
{
    /// <summary>The one action this machine and that package call for.</summary>
    public SetupAction Action => Installed switch
    {
        null => SetupAction.Install,
        var installed when installed.Version < PackageVersion => SetupAction.Update,
        _ => SetupAction.UpToDate,
    };
}

/// <summary>A check on what was typed; <see cref="Valid"/> alone says whether the box should go green.</summary>
public sealed record CodeCheck(bool Valid, string? Message = null);

/// <summary>
/// One IIS-side prerequisite, such as a Windows feature or a PowerShell module.
/// </summary>
public sealed record IisPrerequisite(string Name, bool Installed, string Note);
