/*
 * Holds the one-way activation flag together with the time-limited sharing token, its expiry, its
 * sharing state and the subject credential. The flag is an int changed with Interlocked and read
 * without the lock, while every other piece of state changes only under _calibrationAccessLock. A
 * token is usable only while its expiry lies more than 30 seconds ahead, and each reader re-checks
 * this, downgrading Available to Expired once that no longer holds.
 */
namespace GameAuto;

internal sealed class ActivationSession
{
    internal static readonly TimeSpan CalibrationAccessSafetyMargin = TimeSpan.FromSeconds(30);

    private int _isActivated;
    private readonly TimeProvider _timeProvider;
    private readonly ICalibrationSubjectCredentialStore? _subjectCredentialStore;
    private readonly object _calibrationAccessLock = new();
    private string? _calibrationAccessToken;
    private DateTimeOffset? _calibrationAccessTokenExpiresAt;
    private string? _calibrationSubjectCredential;
    private CalibrationSharingAccessState _calibrationSharingAccessState;

    internal ActivationSession(ICalibrationSubjectCredentialStore? subjectCredentialStore = null, TimeProvider? timeProvider = null)
    {
        _subjectCredentialStore = subjectCredentialStore;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // A stored credential that fails validation after trimming is dropped rather than used.
        _calibrationSubjectCredential = NormalizeSubjectCredential(subjectCredentialStore?.Load());
    }

    internal bool IsActivated => Volatile.Read(ref _isActivated) == 1;

    internal bool Activate(
        string? calibrationAccessToken = null,
        DateTimeOffset? calibrationAccessTokenExpiresAt = null)
    {
        // Neither argument given yields Missing, and a usable token yields Available. An expiry
        // within the 30-second margin yields Expired, so a token expiring 20 seconds from now
        // reads as Expired. Anything else, such as a token with no expiry, yields InvalidResponse.
        var sharingState = !string.IsNullOrWhiteSpace(calibrationAccessToken) || calibrationAccessTokenExpiresAt.HasValue
            ? IsUsableAccess(calibrationAccessToken, calibrationAccessTokenExpiresAt)
                ? CalibrationSharingAccessState.Available
                : calibrationAccessTokenExpiresAt <= _timeProvider.GetUtcNow() + CalibrationAccessSafetyMargin
                    ? CalibrationSharingAccessState.Expired
                    : CalibrationSharingAccessState.InvalidResponse
            : CalibrationSharingAccessState.Missing;

        return ApplyAcceptedActivation(
            calibrationAccessToken,
            calibrationAccessTokenExpiresAt,
            sharingState,
            null);
    }

    /// <summary>
    /// Stores the token only when Available is claimed and the token is still usable. A failed
    /// claim is recorded as InvalidResponse, and a null or invalid credential leaves the current
    /// one in place. Returns true only for the call that first activates the session.
    /// </summary>
    internal bool ApplyAcceptedActivation(
        string? calibrationAccessToken,
        DateTimeOffset? calibrationAccessTokenExpiresAt,
        CalibrationSharingAccessState sharingState,
        string? calibrationSubjectCredential)
    {
        var normalizedSubjectCredential = NormalizeSubjectCredential(calibrationSubjectCredential);
        lock (_calibrationAccessLock)
        {
            if (sharingState == CalibrationSharingAccessState.Available
                && IsUsableAccess(calibrationAccessToken, calibrationAccessTokenExpiresAt))
            {
                _calibrationAccessToken = calibrationAccessToken!.Trim();
                _calibrationAccessTokenExpiresAt = calibrationAccessTokenExpiresAt;
                _calibrationSharingAccessState = CalibrationSharingAccessState.Available;
            }
            else
            {
                _calibrationAccessToken = null;
                _calibrationAccessTokenExpiresAt = null;
                _calibrationSharingAccessState = sharingState == CalibrationSharingAccessState.Available
                    ? CalibrationSharingAccessState.InvalidResponse
                    : sharingState;
            }

            if (normalizedSubjectCredential is not null)
            {
                _calibrationSubjectCredential = normalizedSubjectCredential;
                // Save failures of the listed kinds leave the credential in memory only. Other
                // exceptions propagate, and the session then stays unactivated.
                try
                {
                    _subjectCredentialStore?.Save(normalizedSubjectCredential);
                }
                catch (Exception exception) when (
                    exception is ArgumentException or System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
                {
                    // Sharing activation and persisted identity are intentionally independent.
                }
            }
        }

        return Interlocked.Exchange(ref _isActivated, 1) == 0;
    }

    /// <summary>
    /// Reading can change the state: an Available token past its margin is cleared and reported as
    /// Expired.
    /// </summary>
    internal CalibrationSharingAccessState CalibrationSharingAccessState
    {
        get
        {
            lock (_calibrationAccessLock)
            {
                ExpireCalibrationAccessIfNeeded();
                return _calibrationSharingAccessState;
            }
        }
    }

    internal string CalibrationSharingAccessMessage
    {
        get
        {
            return CalibrationSharingMessages.For(CalibrationSharingAccessState);
        }
    }

    internal bool TryGetCalibrationAccessToken(out string accessToken)
    {
        return TryGetCalibrationAccessToken(out accessToken, out _);
    }

    /// <summary>
    /// Returns false before activation and whenever the state, after the expiry check, is not
    /// Available.
    /// </summary>
    internal bool TryGetCalibrationAccessToken(out string accessToken, out DateTimeOffset? expiresAt)
    {
        accessToken = string.Empty;
        expiresAt = null;
        if (!IsActivated)
        {
            return false;
        }

        lock (_calibrationAccessLock)
        {
            ExpireCalibrationAccessIfNeeded();
            if (_calibrationSharingAccessState != CalibrationSharingAccessState.Available || string.IsNullOrWhiteSpace(_calibrationAccessToken))
            {
                return false;
            }

            accessToken = _calibrationAccessToken;
            expiresAt = _calibrationAccessTokenExpiresAt;
            return true;
        }
    }

    internal string? GetCalibrationSubjectCredential()
    {
        lock (_calibrationAccessLock)
        {
            return _calibrationSubjectCredential;
        }
    }

    /// <summary>
    /// Clears only when the rejected token matches the stored trimmed token exactly, so an older
    /// rejection leaves a newer token alone. A cleared token reads as Expired.
    /// </summary>
    internal void ClearRejectedCalibrationAccessToken(string rejectedToken)
    {
        lock (_calibrationAccessLock)
        {
            if (!string.IsNullOrEmpty(_calibrationAccessToken)
                && string.Equals(_calibrationAccessToken, rejectedToken, StringComparison.Ordinal))
            {
                _calibrationAccessToken = null;
                _calibrationAccessTokenExpiresAt = null;
                _calibrationSharingAccessState = CalibrationSharingAccessState.Expired;
            }
        }
    }

    internal void DemandActivated()
    {
        if (!IsActivated)
        {
            throw new InvalidOperationException("The current Game Auto process has not been activated.");
        }
    }

    private bool IsUsableAccess(string? accessToken, DateTimeOffset? expiresAt)
    {
        return !string.IsNullOrWhiteSpace(accessToken)
            && expiresAt.HasValue
            && expiresAt.Value > _timeProvider.GetUtcNow() + CalibrationAccessSafetyMargin;
    }

    private void ExpireCalibrationAccessIfNeeded()
    {
        if (_calibrationSharingAccessState != CalibrationSharingAccessState.Available
            || IsUsableAccess(_calibrationAccessToken, _calibrationAccessTokenExpiresAt))
        {
            return;
        }

        _calibrationAccessToken = null;
        _calibrationAccessTokenExpiresAt = null;
        _calibrationSharingAccessState = CalibrationSharingAccessState.Expired;
    }

    /// <summary>
    /// Null or blank input becomes an empty string and goes through the same validity check.
    /// </summary>
    private static string? NormalizeSubjectCredential(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        return ProtectedCalibrationSubjectCredentialStore.IsValid(normalized)
            ? normalized
            : null;
    }
}
