/*
 * Startup reads "--name[=value]" options, relaunches elevated unless in demo mode, and builds
 * either a fake or a real setup engine. It then picks one of three paths: "--watch" runs the
 * monitor, "--silent" runs a console install, and anything else opens the wizard window. Each path
 * ends through Shutdown, and OnExit turns that code into the process exit code.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using Lanvonex.Setup.Cli;
using Lanvonex.Setup.Engine;
using Lanvonex.Setup.Engine.Monitor;
using Lanvonex.Setup.Engine.Payload;
using Lanvonex.Setup.Wizard;

namespace Lanvonex.Setup;

public partial class App : Application
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int ProcessId);

    protected override void OnExit(ExitEventArgs Args)
    {
        base.OnExit(Args);
        // Environment.Exit ends the process with the Shutdown code, so Shutdown(1) after an
        // elevated relaunch exits with code 1.
        Environment.Exit(Args.ApplicationExitCode);
    }

    protected override async void OnStartup(StartupEventArgs Args)
    {
        base.OnStartup(Args);

        CultureInfo Culture = new("tr-TR");
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentCulture = Culture;

        // Keeps the app alive while no window exists, because silent and monitor runs never open
        // one. The wizard switches this to OnMainWindowClose.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        Dictionary<string, string> Options = ParseOptions(Args.Args);

        bool Demo = Options.ContainsKey("demo");

        // Without admin rights, a copy is started with the same arguments and this instance quits.
        if (!Demo && !Elevation.IsElevated())
        {
            Elevation.TryRelaunchElevated(Args.Args);
            Shutdown(1);
            return;
        }

        // A bare "--demo" has an empty value, so the fake engine falls back to "kurulum", while
        // "--demo=x" passes "x".
        ISetupEngine Engine = Demo
            ? new FakeSetupEngine(Options["demo"].Length > 0 ? Options["demo"] : "kurulum")
            : BuildRealEngine();

        if (Options.ContainsKey("watch"))
        {
            Shutdown(MonitorService.RunFromCommandLine());
            return;
        }

        if (Options.ContainsKey("silent"))
        {
            // -1 attaches to the parent's console so silent-run output reaches the calling
            // terminal, and the result is ignored.
            _ = AttachConsole(-1);
            Shutdown(await SilentRunner.RunAsync(Engine, Options));
            return;
        }

        WizardViewModel Model = new(Engine);
        MainWindow Window = new(Model);
        MainWindow = Window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        Window.Show();
        await Model.StartAsync(Options.ContainsKey("uninstall"));
    }

    private static ISetupEngine BuildRealEngine()
    {
        SetupLog Log = new(SetupPaths.Default);
        OnlinePayloadSource Payload = new(Log, null);
        ProcessRunner Runner = new(Log);
        return new RealSetupEngine(Payload, Log, new ServiceControl(Log, Runner), Runner);
    }

    /// <summary>
    /// Keys ignore case, later duplicates overwrite earlier ones, and arguments without "--" are
    /// skipped.
    /// </summary>
    private static Dictionary<string, string> ParseOptions(string[] Args)
    {
        Dictionary<string, string> Options = new(StringComparer.OrdinalIgnoreCase);
        foreach (string Current in Args)
        {
            if (!Current.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            string Body = Current[2..];
            // Splits at the first '=', so "--a=b=c" maps a to "b=c" and "--silent" maps silent to
            // an empty string.
            int Separator = Body.IndexOf('=');
            Options[Separator < 0 ? Body : Body[..Separator]] =
                Separator < 0 ? string.Empty : Body[(Separator + 1)..];
        }

        return Options;
    }
}
