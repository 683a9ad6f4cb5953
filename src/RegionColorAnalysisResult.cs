/*
 * Holds the outcome of a region color check; Failure sets Success false, every number to zero and
 * the color to Color.Empty.
 */
using System.Drawing;

namespace GameAuto;

internal sealed record RegionColorAnalysisResult(
    bool Success,
    Color DetectedColor,
    int SuggestedTolerancePercent,
    int ConfidencePercent,
    int SupportingPixelCount,
    string Message)
{
    public static RegionColorAnalysisResult Failure(string message) =>
        new(false, Color.Empty, 0, 0, 0, message);
}
