/*
 * Maps a sharing state to user-facing text; Missing, InvalidResponse and any other state all get
 * the missing-code message.
 */
namespace GameAuto;

internal static class CalibrationSharingMessages
{
    internal const string Missing = "Calibration sharing needs a current website activation code. Enter the code shown on the website to reconnect.";
    internal const string Expired = "Calibration sharing access has expired. Reconnect sharing with a current activation code.";

    internal static string For(CalibrationSharingAccessState state)
    {
        return state switch
        {
            CalibrationSharingAccessState.Expired => Expired,
            CalibrationSharingAccessState.Available => "Calibration sharing access is available.",
            _ => Missing,
        };
    }
}
