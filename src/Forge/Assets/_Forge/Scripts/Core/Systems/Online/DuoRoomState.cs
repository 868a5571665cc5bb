/*
 * Enum of eight room states; Idle is the default zero value.
 */
namespace Forge.Core.Systems.Online
{
    public enum DuoRoomState
    {
        Idle,
        CreatingRoom,
        WaitingForPartner,
        PartnerJoined,
        Ready,
        InGame,
        Expired,
        Cancelled
    }
}
