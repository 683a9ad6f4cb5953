/*
 * Validates shared calibrations against fixed limits and rescales each region from the window size
 * it was captured at to the player's current window size. ValidateSubmission checks an upload's
 * text fields. It then calls ValidateAndScale with the same size as both source and target and
 * discards the result, so only the checks take effect. ValidateAndScale makes one pass over the
 * regions. It rejects unknown or repeated IDs, checks each region through ValidateRegion, and then
 * rescales it for its anchor. Every broken rule raises CalibrationLibraryContractException, while
 * CalibrationServiceException carries a failure kind and an optional retry delay for library
 * client errors.
 */
using System.Drawing;

namespace GameAuto;

/// <summary>
/// Raised whenever shared data breaks a contract rule; the second constructor keeps the underlying
/// cause as the inner exception.
/// </summary>
internal sealed class CalibrationLibraryContractException : Exception
{
    internal CalibrationLibraryContractException(string message) : base(message) { }
    internal CalibrationLibraryContractException(string message, Exception innerException)
        : base(message, innerException) { }
}

/// <summary>
/// RetryAfter stays null unless the caller supplies a delay.
/// </summary>
internal sealed class CalibrationServiceException : InvalidOperationException
{
    internal CalibrationServiceException(
        CalibrationServiceFailure failure,
        string message,
        TimeSpan? retryAfter = null) : base(message)
    {
        Failure = failure;
        RetryAfter = retryAfter;
    }

    internal CalibrationServiceFailure Failure { get; }

    internal TimeSpan? RetryAfter { get; }
}

internal static class CalibrationLibraryContract
{
    internal const int MaximumPayloadBytes = 131_072;
    internal const int MaximumNameLength = 80;
    internal const int MaximumDescriptionLength = 280;
    /// <summary>
    /// Limit on either side of a client size, applied by ValidateClientSize to both the captured
    /// and the current window.
    /// </summary>
    private const int MaximumClientDimension = 16_384;

    /// <summary>
    /// Reduces a process name or path to a bare name: " Game.EXE " is trimmed, keeps its file name,
    /// and loses the suffix regardless of case, giving "Game". Null or blank input returns an empty
    /// string.
    /// </summary>
    internal static string NormalizeProcessName(string? processName)
    {
        var normalized = processName?.Trim() ?? string.Empty;
        if (normalized.Length == 0) return string.Empty;

        // Any directory part is dropped, so a full path and a bare name normalise to the same
        // value.
        normalized = Path.GetFileName(normalized);
        if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];
        // Trimmed again because text before the removed suffix can end in spaces, as in "Game
        // .exe".
        return normalized.Trim();
    }

    internal static IReadOnlyList<SharedCalibrationRegion> ValidateAndScale(
        int schemaVersion,
        Size sourceSize,
        Size targetSize,
        IReadOnlyList<SharedCalibrationRegion> regions)
    {
        if (schemaVersion != 1)
            throw new CalibrationLibraryContractException("This shared calibration uses an unsupported schema version.");

        ValidateClientSize(sourceSize, "source");
        ValidateClientSize(targetSize, "current");

        // The count is capped at the catalog size because duplicate IDs are rejected below, so a
        // longer list could never pass.
        if (regions is null || regions.Count == 0 || regions.Count > SharedCalibrationRegionCatalog.All.Count)
        {
            throw new CalibrationLibraryContractException(
                $"A shared calibration must contain between 1 and {SharedCalibrationRegionCatalog.All.Count} regions.");
        }

        // Ordinal comparison means IDs that differ only in case are not treated as repeats here.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var scaled = new List<SharedCalibrationRegion>(regions.Count);
        foreach (var region in regions)
        {
            if (!SharedCalibrationRegionCatalog.TryGet(region.Id, out var definition))
                throw new CalibrationLibraryContractException($"The region ID '{region.Id}' is not shareable.");
            if (!ids.Add(region.Id))
                throw new CalibrationLibraryContractException($"The region ID '{region.Id}' appears more than once.");

            ValidateRegion(region, definition, sourceSize);

            // A respawn window left at the default top-left anchor is scaled with the anchor from
            // its visual detection settings instead. That anchor is also written into the result,
            // so later rescaling of the copy uses the same anchor.
            var scaleAnchor =
                definition.Kind == SharedCalibrationRegionKind.RespawnWindow &&
                region.Anchor == ScreenRegionAnchor.TopLeft &&
                region.RespawnVisualDetection is not null
                    ? region.RespawnVisualDetection.WindowAnchor
                    : region.Anchor;

            var rectangle = CalibrationScaling.ScaleRectangleAnchored(
                region.ToRectangle(), sourceSize, targetSize, scaleAnchor);
            // The copy keeps colours, tolerances and detection settings unchanged; only the bounds
            // and the anchor are replaced.
            scaled.Add(region with
            {
                X = rectangle.X,
                Y = rectangle.Y,
                Width = rectangle.Width,
                Height = rectangle.Height,
                Anchor = scaleAnchor
            });
        }

        return scaled.AsReadOnly();
    }

    internal static void ValidateSubmission(CalibrationLibrarySubmission submission)
    {
        ArgumentNullException.ThrowIfNull(submission);

        var name = submission.Name?.Trim() ?? string.Empty;
        var description = submission.Description?.Trim() ?? string.Empty;
        // Lengths are measured after trimming, so " ab " counts as 2 characters and is rejected.
        if (name.Length is < 3 or > MaximumNameLength)
            throw new CalibrationLibraryContractException($"Name must be 3 to {MaximumNameLength} characters.");
        if (description.Length is < 10 or > MaximumDescriptionLength)
            throw new CalibrationLibraryContractException($"Description must be 10 to {MaximumDescriptionLength} characters.");
        if (string.IsNullOrWhiteSpace(submission.CreatedWithVersion) || submission.CreatedWithVersion.Length > 32)
            throw new CalibrationLibraryContractException("The app version is missing or invalid.");

        var originalSize = new Size(submission.SourceClientWidth, submission.SourceClientHeight);
        // Passing the submitted size as both source and target runs every region check against the
        // window the calibration was captured in.
        ValidateAndScale(submission.SchemaVersion, originalSize, originalSize, submission.Regions);
    }

    private static void ValidateClientSize(Size size, string label)
    {
        if (size.Width <= 0 || size.Height <= 0 || size.Width > MaximumClientDimension || size.Height > MaximumClientDimension)
            throw new CalibrationLibraryContractException($"The {label} client size is invalid.");
    }

    private static void ValidateRegion(
        SharedCalibrationRegion region,
        SharedCalibrationRegionDefinition definition,
        Size sourceSize)
    {
        // Both ends are allowed, so 0 and 100 are valid ratings.
        if (region.AccuracyRating is < 0 or > 100)
        {
            throw new CalibrationLibraryContractException(
                $"The accuracy rating for {definition.DisplayName} must be between 0.00% and 100.00%.");
        }
        if (!Enum.IsDefined(region.Anchor))
            throw new CalibrationLibraryContractException($"The anchor for {definition.DisplayName} is invalid.");

        _ = region.ToRectangle();
        // Width has already been checked against the source width, so the source width minus Width
        // cannot be negative. Comparing X with that difference avoids adding X and Width. For
        // example, with a 1920-wide source and a Width of 200, X may be at most 1720.
        if (region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0 ||
            region.Width > sourceSize.Width || region.Height > sourceSize.Height ||
            region.X > sourceSize.Width - region.Width || region.Y > sourceSize.Height - region.Height)
        {
            throw new CalibrationLibraryContractException(
                $"The bounds for {definition.DisplayName} are outside the source client.");
        }

        // A null Color is accepted; only its length is limited.
        if (region.ColorTolerancePercent is < 1 or > 100)
            throw new CalibrationLibraryContractException($"The color tolerance for {definition.DisplayName} is invalid.");
        if (region.Color is { Length: > 32 })
            throw new CalibrationLibraryContractException($"The color for {definition.DisplayName} is invalid.");

        // Gauge regions must have a minimum percent from 1 to 100 and a defined detection mode;
        // every other kind must leave both null.
        if (definition.Kind == SharedCalibrationRegionKind.Gauge)
        {
            if (region.MinimumPercent is not (>= 1 and <= 100) ||
                region.DetectionMode is null ||
                !Enum.IsDefined(region.DetectionMode.Value))
            {
                throw new CalibrationLibraryContractException($"The gauge settings for {definition.DisplayName} are invalid.");
            }
        }
        else if (region.MinimumPercent is not null || region.DetectionMode is not null)
        {
            throw new CalibrationLibraryContractException($"Unexpected gauge settings were supplied for {definition.DisplayName}.");
        }

        // Only respawn-window regions may carry visual detection settings, and they must have
        // them.
        if (definition.Kind == SharedCalibrationRegionKind.RespawnWindow)
        {
            if (region.RespawnVisualDetection is null)
            {
                throw new CalibrationLibraryContractException(
                    "Respawn Window is missing its visual detection settings.");
            }

            var respawn = region.RespawnVisualDetection;
            // The confidence range of 50 to 95 is narrower than the tolerance range of 1 to 100.
            if (respawn.SchemaVersion != RespawnVisualDetectionConfig.CurrentSchemaVersion ||
                !Enum.IsDefined(respawn.Profile) ||
                respawn.ColorTolerancePercent is not (>= 1 and <= 100) ||
                respawn.MinimumConfidencePercent is not (>= 50 and <= 95) ||
                !Enum.IsDefined(respawn.WindowAnchor) ||
                respawn.AccentColor is { Length: > 32 })
            {
                throw new CalibrationLibraryContractException(
                    "Respawn Window has invalid visual detection settings.");
            }
        }
        else if (region.RespawnVisualDetection is not null)
        {
            throw new CalibrationLibraryContractException(
                $"Unexpected respawn settings were supplied for {definition.DisplayName}.");
        }
    }
}

internal interface ICalibrationLibraryClient
{
    /// <summary>
    /// Returns summaries of library entries, with an optional search text.
    /// </summary>
    Task<IReadOnlyList<CalibrationLibrarySummary>> BrowseAsync(
        string? search,
        CancellationToken cancellationToken);

    Task<CalibrationLibraryDocument> GetAsync(string id, CancellationToken cancellationToken);

    Task<CalibrationPublishResult> PublishAsync(
        CalibrationLibrarySubmission submission,
        string accessToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Where automatic publishing is unavailable, CalibrationLibraryClient returns a faulted task
    /// instead of throwing, so callers only see NotSupportedException when they await the call.
    /// </summary>
    Task<AutomaticCalibrationPublishResult> PublishAutomaticAsync(
        CalibrationLibrarySubmission submission,
        string accessToken,
        CancellationToken cancellationToken);
}

/// <summary>
/// Holds one calibration's vote totals together with the current user's own rating.
/// </summary>
internal sealed record CalibrationRatingResult(
    string CalibrationId,
    int UpVotes,
    int DownVotes,
    CalibrationRatingValue UserRating);
