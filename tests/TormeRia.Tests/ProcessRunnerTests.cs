/*
 * Runs real shell commands through ProcessRunner to check what a Result carries: exit code, both
 * output streams merged, and a failure on timeout or a missing program. Also checks the exception
 * text from RunOrThrow and ServiceControl.SetBinPath.
 */
using Lanvonex.Setup.Engine;

namespace TormeRia.Tests;

public class ProcessRunnerTests
{
    private static ProcessRunner NewRunner()
    {
        // Each runner gets its own temp root for its log.
        var Root = Directory.CreateTempSubdirectory("tormeria-").FullName;
        return new ProcessRunner(new SetupLog(new SetupPaths(Root)));
    }

    [Fact]
    public void RunGivesExitCodeAndBothOutputs()
    {
        // The command writes to stdout and stderr and exits 3, so Output must hold both streams.
        var Result = NewRunner().Run("sh", "-c \"echo dışarı; echo hata 1>&2; exit 3\"");

        Assert.False(Result.Ok);
        Assert.Equal(3, Result.ExitCode);
        Assert.Contains("dışarı", Result.Output);
        Assert.Contains("hata", Result.Output);
        Assert.True(NewRunner().Run("sh", "-c \"exit 0\"").Ok);
    }

    [Fact]
    public void MissingProgramAndTimeoutGiveAResultThatIsNotOk()
    {
        // A program that does not exist gives a Result that is not Ok instead of throwing.
        Assert.False(NewRunner().Run("/yok/boyle-bir-program", "").Ok);

        var Clock = System.Diagnostics.Stopwatch.StartNew();
        // With a 300 ms limit, a 30-second sleep must be stopped well before 10 seconds.
        var Result = NewRunner().Run("sleep", "30", TimeSpan.FromMilliseconds(300));
        Assert.False(Result.Ok);
        Assert.True(Clock.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void RunOrThrowNamesTheStepExitCodeAndOutput()
    {
        var Error = Assert.Throws<InvalidOperationException>(() => NewRunner().RunOrThrow("sh", "-c \"echo kilitli; exit 5\"", "Site oluşturma"));

        // The expected message is the step name, "başarısız", the exit code in parentheses, then
        // the output.
        Assert.Equal("Site oluşturma başarısız (5): kilitli", Error.Message);
    }

    [Fact]
    public void SetBinPathThrowsWhenScFails()
    {
        var Root = Directory.CreateTempSubdirectory("tormeria-").FullName;
        var Services = new ServiceControl(new SetupLog(new SetupPaths(Root)), NewRunner());

        // The service name does not exist, so sc config fails and SetBinPath throws.
        var Error = Assert.Throws<InvalidOperationException>(() => Services.SetBinPath("TormeRiaYokServis", "TormeRia.exe", "--watch"));

        Assert.StartsWith("sc config başarısız", Error.Message);
    }
}
