/*
 * Supplies the package through an optional manifest, code validation, and a fetch that returns a
 * string while reporting received and total counts.
 */
namespace Lanvonex.Setup.Engine.Payload;

public interface IPayloadSource
{
    Task<PayloadManifest?> GetManifestAsync(CancellationToken Cancellation);

    Task<CodeCheck> ValidateCodeAsync(string Code, CancellationToken Cancellation);

    Task<string> FetchAsync(PayloadManifest Manifest, string Code, IProgress<(long Received, long Total)> Progress, CancellationToken Cancellation);
}
