/*
 * Defines the result an activation check returns and the client contract that produces it.
 * Rejected, failed and cancelled checks carry only a status and message; accepted ones may also
 * carry calibration-sharing data.
 */
namespace GameAuto;

internal sealed record ActivationVerificationResult(
    ActivationVerificationStatus Status,
    string Message,
    string? CalibrationAccessToken = null,
    DateTimeOffset? CalibrationAccessTokenExpiresAt = null,
    CalibrationSharingAccessState CalibrationSharingAccessState = CalibrationSharingAccessState.Missing,
    string? CalibrationSubjectCredential = null)
{
    internal bool IsAccepted => Status == ActivationVerificationStatus.Accepted;
}

internal interface IActivationVerificationClient
{
    Task<ActivationVerificationResult> VerifyAsync(string normalizedCode, CancellationToken cancellationToken);

    /// <summary>
    /// Implementations that have no use for the credential ignore it and fall back to the
    /// two-argument check.
    /// </summary>
    Task<ActivationVerificationResult> VerifyAsync(
        string normalizedCode,
        string? calibrationSubjectCredential,
        CancellationToken cancellationToken);
}
