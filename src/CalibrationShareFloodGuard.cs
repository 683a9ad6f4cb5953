/*
 * Enforces the sharing limits for calibration submissions, keeping timestamps and a SHA-256
 * fingerprint in a string key-value store. ValidateCanSubmit runs before a share and throws
 * CalibrationLibraryContractException if the last recorded share is under ten minutes old, or if
 * the same fingerprint was recorded within 24 hours. RecordSuccessfulSubmission must be called
 * after a share succeeds, because only it writes the state those checks read. The clock, the
 * reader and the writer can be injected; by default they are the system clock and
 * UserConfigurationStore.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GameAuto;

internal sealed class CalibrationShareFloodGuard
{
    internal const string LastSuccessfulShareUtcKey = "CalibrationLibrary.LastSuccessfulShareUtc";
    internal const string LastSuccessfulFingerprintKey = "CalibrationLibrary.LastSuccessfulFingerprint";
    internal const string LastSuccessfulFingerprintUtcKey = "CalibrationLibrary.LastSuccessfulFingerprintUtc";
    internal static readonly TimeSpan MinimumShareInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan DuplicateShareInterval = TimeSpan.FromHours(24);

    private readonly TimeProvider _timeProvider;
    private readonly Func<string, string, string> _read;
    private readonly Action<string, string> _write;

    /// <summary>
    /// A null argument falls back to the system clock or UserConfigurationStore; the result of
    /// TrySetRawString is discarded, so a failed write goes unnoticed here.
    /// </summary>
    internal CalibrationShareFloodGuard(
        TimeProvider? timeProvider = null,
        Func<string, string, string>? read = null,
        Action<string, string>? write = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _read = read ?? UserConfigurationStore.GetRawString;
        _write = write ?? ((key, value) => UserConfigurationStore.TrySetRawString(key, value));
    }

    internal void ValidateCanSubmit(CalibrationLibrarySubmission submission)
    {
        ArgumentNullException.ThrowIfNull(submission);

        var now = _timeProvider.GetUtcNow();
        if (TryReadTimestamp(LastSuccessfulShareUtcKey, out var lastShare) &&
            now - lastShare < MinimumShareInterval)
        {
            // The remaining time is rounded up for the message: a share 7.5 minutes ago leaves 2.5
            // minutes, shown as 3 minutes, and Math.Max keeps a tiny remainder from showing 0.
            var remaining = MinimumShareInterval - (now - lastShare);
            var minutes = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
            throw new CalibrationLibraryContractException(
                $"Please wait {minutes} minute{(minutes == 1 ? string.Empty : "s")} before sharing another calibration.");
        }

        // This check runs only after the interval check passes, and it rejects only when the
        // fingerprints match exactly and the fingerprint timestamp parses and is under 24 hours
        // old.
        var fingerprint = CreateFingerprint(submission);
        var storedFingerprint = _read(LastSuccessfulFingerprintKey, string.Empty);
        if (string.Equals(fingerprint, storedFingerprint, StringComparison.Ordinal) &&
            TryReadTimestamp(LastSuccessfulFingerprintUtcKey, out var lastFingerprint) &&
            now - lastFingerprint < DuplicateShareInterval)
        {
            throw new CalibrationLibraryContractException(
                "This same calibration was shared recently. Change it or try again tomorrow.");
        }
    }

    internal void RecordSuccessfulSubmission(CalibrationLibrarySubmission submission)
    {
        ArgumentNullException.ThrowIfNull(submission);

        // One round-trip "O" string goes to both time keys, so TryReadTimestamp parses back the
        // same instant for each check.
        var timestamp = _timeProvider.GetUtcNow()
            .ToString("O", CultureInfo.InvariantCulture);
        _write(LastSuccessfulShareUtcKey, timestamp);
        _write(LastSuccessfulFingerprintKey, CreateFingerprint(submission));
        _write(LastSuccessfulFingerprintUtcKey, timestamp);
    }

    internal static string CreateFingerprint(CalibrationLibrarySubmission submission)
    {
        // Regions are sorted by Id with ordinal comparison, so the same regions listed in a
        // different order give the same hash; all serialized region properties, AccuracyRating
        // included, affect it.
        var material = JsonSerializer.Serialize(new
        {
            submission.SchemaVersion,
            submission.SourceClientWidth,
            submission.SourceClientHeight,
            Regions = submission.Regions.OrderBy(static region => region.Id, StringComparer.Ordinal).ToArray(),
        });
        var bytes = Encoding.UTF8.GetBytes(material);
        // The result is 64 uppercase hex characters, compared ordinally in ValidateCanSubmit.
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    private bool TryReadTimestamp(string key, out DateTimeOffset timestamp)
    {
        // A missing or unparsable value returns false, which ValidateCanSubmit treats as no
        // recorded share.
        return DateTimeOffset.TryParse(
            _read(key, string.Empty), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out timestamp);
    }
}
