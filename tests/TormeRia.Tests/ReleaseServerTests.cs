/*
 * Runs the real engine and OnlinePayloadSource against a local SurumServer that serves a zip built
 * in a temp folder. The tests cover code rejection in silent installs, a byte-for-byte download
 * with progress, refusal of a bad hash or path, and cancellation. The Console collection keeps
 * these runs from overlapping with other tests that capture the console.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Lanvonex.Setup.Engine;
using Lanvonex.Setup.Engine.Payload;
using Lanvonex.Setup.Stubs;

namespace TormeRia.Tests;

/// <summary>The real engine and its payload source against the release-server stand-in.</summary>
[Collection("Console")]
public sealed class ReleaseServerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, zip and server. Dispose shuts the server down.
    /// </summary>
    private readonly string Folder = Directory.CreateTempSubdirectory("surum-").FullName;
    private readonly string Zip;
    private readonly SurumServer Server;

    public ReleaseServerTests()
    {
        Zip = Path.Combine(Folder, "SyvaLor-2.5.0.zip");
        using (var Archive = ZipFile.Open(Zip, ZipArchiveMode.Create))
        using (var Entry = Archive.CreateEntry("app/Lanvonex.Server.dll", CompressionLevel.NoCompression).Open())
        {
            // Random bytes stored uncompressed keep the zip near 600,000 bytes, so the download
            // takes several buffer reads.
            Entry.Write(RandomNumberGenerator.GetBytes(600_000));
        }
        // The server serves the zip from Folder.
        Server = new SurumServer(Folder);
    }

    public void Dispose() => Server.Dispose();

    /// <summary>Joined as App.BuildRealEngine joins the real engine, with the payload source at the stand-in.</summary>
    private static RealSetupEngine RealEngine(Uri Release)
    {
        // This log uses the default paths, not the test folder.
        var Log = new SetupLog(SetupPaths.Default);
        var Runner = new ProcessRunner(Log);
        return new RealSetupEngine(new OnlinePayloadSource(Log, Release), Log, new ServiceControl(Log, Runner), Runner);
    }

    [Fact]
    public async Task SilentInstallOnTheRealEngineStopsAtTheLicenceCheck()
    {
        // The code is well formed, so it reaches the server, which rejects it with exit code 3.
        var (Code, Output) = await SilentRunnerTests.RunAsync(RealEngine(Server.BaseAddress), "kod=LANVONEX-ABCDE-12345");
        Assert.Equal(3, Code);
        Assert.Contains("Bu kod tanınmadı", Output);

        (Code, Output) = await SilentRunnerTests.RunAsync(RealEngine(Server.BaseAddress), "kod=LANVONEX-ABCDE12345");
        Assert.Equal(3, Code);
        Assert.Contains("biçiminde olmalı", Output);
        Assert.DoesNotContain("tanınmadı", Output);

        // The server is disposed before use, so its address has nothing to answer and the run
        // reports it cannot be reached.
        var Stopped = new SurumServer(Folder);
        Stopped.Dispose();
        (Code, Output) = await SilentRunnerTests.RunAsync(RealEngine(Stopped.BaseAddress), "kod=LANVONEX-ABCDE-12345");
        Assert.Equal(3, Code);
        Assert.Contains("ulaşılamadı", Output);
    }

    [Fact]
    public async Task DownloadGivesTheSamePackageAndRefusesAWrongHashOrName()
    {
        var Source = new OnlinePayloadSource(new SetupLog(new SetupPaths(Folder)), Server.BaseAddress);
        var Manifest = (await Source.GetManifestAsync(CancellationToken.None))!;
        var Size = new FileInfo(Zip).Length;
        Assert.Equal(new Version(2, 5, 0), Manifest.Version);
        Assert.Equal(Size, Manifest.Size);

        var Reports = new Recorder();
        var Fetched = await Source.FetchAsync(Manifest, "LANVONEX-ABCDE-12345", Reports, CancellationToken.None);
        Assert.Equal(File.ReadAllBytes(Zip), File.ReadAllBytes(Fetched));
        // Progress<T> would post reports later, so the Recorder keeps the last one as it comes. It
        // must equal (size, size).
        Assert.Equal((Size, Size), Reports.Last);

        // A hash that differs from the file's makes VerifySha256Async throw after the download.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Source.FetchAsync(Manifest with { Sha256 = new string('0', 64) }, "", Reports, CancellationToken.None));
        // The path escapes the temp folder, so FetchAsync throws before sending any request.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Source.FetchAsync(Manifest with { FileName = "../../kacak.zip" }, "", Reports, CancellationToken.None));
    }

    [Fact]
    public async Task CancelDuringTheDownloadEndsCancelled()
    {
        var Engine = RealEngine(Server.BaseAddress);
        var Inspection = await Engine.InspectAsync(CancellationToken.None);
        var Plan = new SetupPlan(SetupAction.Install, Inspection.PackageVersion,
            new InstallSettings(Path.Combine(Folder, "kurulum"), 8080, HostingMode.WindowsService, null, null, ""));

        // The token is already cancelled when the run starts. The test expects the run to end as
        // Cancelled, not throw.
        var Result = await Engine.RunAsync(Plan, new Progress<SetupStepProgress>(), new CancellationToken(true));

        Assert.Equal(SetupOutcome.Cancelled, Result.Outcome);
    }

    /// <summary>Keeps the last report as it comes, where Progress&lt;T&gt; would post it later.</summary>
    private sealed class Recorder : IProgress<(long Received, long Total)>
    {
        /// <summary>
        /// Only the newest report is kept.
        /// </summary>
        public (long, long) Last { get; private set; }

        public void Report((long Received, long Total) Value) => Last = Value;
    }
}
