/*
 * The auto respawn settings: which button answers a death, and the return route afterwards.
 */
namespace GameAuto;

/// <summary>Stored by name; Off is the zero value a fresh profile starts from.</summary>
internal enum AutoRespawnButton
{
    Off,
    Respawn,
    Leader,
}
