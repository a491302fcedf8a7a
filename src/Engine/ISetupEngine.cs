/*
 * Callers inspect first, validate a code or check a port or IIS prerequisites as needed, then run
 * a SetupPlan with per-step progress. DescribeSteps lists a plan's step definitions, and
 * UninstallAsync removes the installation separately.
 */
namespace Lanvonex.Setup.Engine;

/// <summary>
/// Sihirbaz ile sessiz kurulum aynı motoru kullanır.
/// </summary>
public interface ISetupEngine
{
    Task<SetupInspection> InspectAsync(CancellationToken Cancellation);

    Task<CodeCheck> ValidateCodeAsync(string Code, CancellationToken Cancellation);

    Task<bool> IsPortFreeAsync(int Port, CancellationToken Cancellation);

    Task<IReadOnlyList<IisPrerequisite>> CheckIisPrerequisitesAsync(CancellationToken Cancellation);

    IReadOnlyList<SetupStepDefinition> DescribeSteps(SetupPlan Plan);

    Task<SetupResult> RunAsync(SetupPlan Plan, IProgress<SetupStepProgress> Progress, CancellationToken Cancellation);
    Task UninstallAsync(IProgress<SetupStepProgress> Progress, CancellationToken Cancellation);
}
