/*
 * Runs SilentRunner with options built the way the --silent command line builds them, capturing
 * Console output and error into one string. The Console collection disables parallel runs because
 * Console.SetOut changes the whole process. The demo test walks each FakeSetupEngine scenario and
 * checks its exit code and a phrase of its message.
 */
using Lanvonex.Setup.Cli;
using Lanvonex.Setup.Engine;

namespace TormeRia.Tests;

/// <summary>Tests that capture the console share this collection, so they never run side by side.</summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection;

[Collection("Console")]
public class SilentRunnerTests
{
    /// <summary>Runs the silent runner as App joins it for "--silent", on the given engine.</summary>
    internal static async Task<(int Code, string Output)> RunAsync(ISetupEngine Engine, params string[] Args)
    {
        // The dictionary ignores case, and "silent" is always present, as on a real --silent run.
        var Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["silent"] = "" };
        foreach (var Arg in Args)
        {
            // Each argument is split at its first '=' only. An argument without one, such as
            // "onar", gets an empty value.
            var Parts = Arg.Split('=', 2);
            Options[Parts[0]] = Parts.Length > 1 ? Parts[1] : "";
        }

        var Output = new StringWriter();
        // One synchronized writer takes both streams, so writes from different threads keep their
        // order and do not clash.
        var Writer = TextWriter.Synchronized(Output);
        Console.SetOut(Writer);
        Console.SetError(Writer);
        var Code = await SilentRunner.RunAsync(Engine, Options);
        return (Code, Output.ToString());
    }

    [Fact]
    public async Task DemoEngineGivesEachBranchItsExitCode()
    {
        // An install run with no kod option exits 1.
        Assert.Equal(1, (await RunAsync(new FakeSetupEngine("kurulum"))).Code);

        // "LANVONEX-ABCDE" fails the length check, exits 3, and shows the expected format.
        var (Code, Output) = await RunAsync(new FakeSetupEngine("kurulum"), "kod=LANVONEX-ABCDE");
        Assert.Equal(3, Code);
        Assert.Contains("LANVONEX-XXXXX-XXXXX biçiminde", Output);

        (Code, Output) = await RunAsync(new FakeSetupEngine("kurulum"), "kod=LANVONEX-ABCDE-12345", "port=8080");
        Assert.Equal(0, Code);
        Assert.Contains("SyvaLor kuruldu: http://localhost:8080", Output);

        (Code, Output) = await RunAsync(new FakeSetupEngine("guncelleme"));
        Assert.Equal(0, Code);
        Assert.Contains("2.5.0'a güncellendi", Output);

        (Code, Output) = await RunAsync(new FakeSetupEngine("guncel"));
        Assert.Equal(0, Code);
        Assert.Contains("2.5.0 kurulu ve güncel.", Output);

        (Code, Output) = await RunAsync(new FakeSetupEngine("guncel"), "onar");
        Assert.Equal(0, Code);
        Assert.Contains("güncellendi", Output);

        (Code, Output) = await RunAsync(new FakeSetupEngine("kod"));
        Assert.Equal(3, Code);
        Assert.Contains("Kayıtlı kurulum kodu tanınmadı", Output);

        (Code, Output) = await RunAsync(new FakeSetupEngine("cevrimdisi"));
        Assert.Equal(3, Code);
        Assert.Contains("ulaşılamadı", Output);

        (Code, Output) = await RunAsync(new FakeSetupEngine("geri-alma"));
        Assert.Equal(2, Code);
        Assert.Contains("2.4.1 geri getirildi", Output);
    }
}
