/*
 * Immutable records describe shared calibrations at three levels: a listing summary that counts
 * regions and votes, a full document that carries the region list, and a submission that has no Id
 * or CreatedAt. Two positional records hold the Id and Status returned by a publish, and one of
 * them adds counts of accepted and replaced regions.
 */
using System;
using System.Collections.Generic;

namespace GameAuto;

internal sealed record CalibrationLibrarySummary
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required int SourceClientWidth { get; init; }
    public required int SourceClientHeight { get; init; }
    public required string CreatedWithVersion { get; init; }
    public string ProcessName { get; init; } = string.Empty;
    public required int RegionCount { get; init; }
    public int UpVotes { get; init; }
    public int DownVotes { get; init; }
    /// <summary>
    /// Computed on every read and never stored: 7 up votes and 2 down votes give 5, and more down
    /// votes than up votes give a negative score.
    /// </summary>
    public int RatingScore => UpVotes - DownVotes;

    public override string ToString()
    {
        // Builds three display lines joined by CRLF, with the date shown in the local time zone,
        // for example "12 regions  •  1920×1080" as the last line.
        return $"{Name}  •  {CreatedAt.LocalDateTime:MMM d, yyyy}\r\n{Description}\r\n{RegionCount} regions  •  {SourceClientWidth}×{SourceClientHeight}";
    }
}

internal sealed record CalibrationLibraryDocument
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Defaults to CurrentSchemaVersion, so a document built in code without setting it records
    /// version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required int SourceClientWidth { get; init; }
    public required int SourceClientHeight { get; init; }
    public required string CreatedWithVersion { get; init; }
    public string ProcessName { get; init; } = string.Empty;
    public required IReadOnlyList<SharedCalibrationRegion> Regions { get; init; }
}

internal sealed record CalibrationLibrarySubmission
{
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required int SourceClientWidth { get; init; }
    public required int SourceClientHeight { get; init; }
    public required string CreatedWithVersion { get; init; }
    public string ProcessName { get; init; } = string.Empty;
    public required IReadOnlyList<SharedCalibrationRegion> Regions { get; init; }
}

internal sealed record CalibrationPublishResult(string Id, string Status);

internal sealed record AutomaticCalibrationPublishResult(
    string Id,
    string Status,
    int AcceptedRegionCount,
    int ReplacedRegionCount);
