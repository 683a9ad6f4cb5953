/*
 * The party-invite settings: how an invite is answered, and where its buttons are.
 */
namespace GameAuto;

/// <summary>Stored by name; Off is the zero value a fresh profile starts from.</summary>
internal enum PartyInviteAction
{
    Off,
    Approve,
    Decline,
}
