/*
 * The outcomes of an activation check and the one result, with its user message, for each. The
 * client copies Accepted when it adds calibration-sharing data; every other result is used as is.
 */
namespace GameAuto;

internal enum ActivationVerificationStatus
{
    Accepted,
    InvalidOrExpired,
    InvalidRequest,
    InvalidFormat,
    ServiceUnavailable,
    NetworkUnavailable,
    Cancelled,
}

internal static class ActivationResults
{
    internal static readonly ActivationVerificationResult Accepted = new(
        ActivationVerificationStatus.Accepted, "Game Auto is activated.");

    internal static readonly ActivationVerificationResult InvalidOrExpired = new(
        ActivationVerificationStatus.InvalidOrExpired,
        "The activation code is invalid or has expired. Get a current code from the website.");

    internal static readonly ActivationVerificationResult InvalidRequest = new(
        ActivationVerificationStatus.InvalidRequest,
        "The activation service could not read the request. Check the code and try again.");

    // Decided before any request is made, so a mistyped code costs no round trip.
    internal static readonly ActivationVerificationResult InvalidFormat = new(
        ActivationVerificationStatus.InvalidFormat, "Enter the code as GAP-XXXX-XXXX, letters and digits only.");

    internal static readonly ActivationVerificationResult ServiceUnavailable = new(
        ActivationVerificationStatus.ServiceUnavailable, "The activation service is unavailable. Try again later.");

    internal static readonly ActivationVerificationResult NetworkUnavailable = new(
        ActivationVerificationStatus.NetworkUnavailable,
        "The activation service could not be reached. Check your network connection and try again.");

    internal static readonly ActivationVerificationResult Cancelled = new(
        ActivationVerificationStatus.Cancelled, "The activation check was cancelled.");
}
