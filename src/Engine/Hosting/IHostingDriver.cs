/*
 * Abstracts one hosting mode, covering prerequisite checks, prerequisite install from a package
 * zip, and register, start, stop, running-check, unregister and description.
 */
namespace Lanvonex.Setup.Engine.Hosting;

public interface IHostingDriver
{
    HostingMode Mode { get; }

    Task<IReadOnlyList<IisPrerequisite>> CheckPrerequisitesAsync(CancellationToken Cancellation);
    Task<bool> InstallPrerequisitesAsync(string PackageZip, IProgress<string> Progress, CancellationToken Cancellation);

    void Register(SetupPaths Paths, SetupConfig Config);
    void Start();
    void Stop();
    bool IsRunning();
    void Unregister();
    string Describe();
}
