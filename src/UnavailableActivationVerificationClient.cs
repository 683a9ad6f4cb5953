/*
 * The client used when the build names no valid HTTPS activation address: it sends nothing and
 * never accepts, so a broken address leaves the licence check closed rather than open.
 */
namespace GameAuto;

internal sealed class UnavailableActivationVerificationClient : IActivationVerificationClient
{
    public Task<ActivationVerificationResult> VerifyAsync(string normalizedCode, CancellationToken cancellationToken)
    {
        return Task.FromResult(cancellationToken.IsCancellationRequested
            ? ActivationResults.Cancelled
            : ActivationResults.ServiceUnavailable);
    }

    // With no service there is nobody to show the credential to.
    public Task<ActivationVerificationResult> VerifyAsync(
        string normalizedCode,
        string? calibrationSubjectCredential,
        CancellationToken cancellationToken)
    {
        return VerifyAsync(normalizedCode, cancellationToken);
    }
}
