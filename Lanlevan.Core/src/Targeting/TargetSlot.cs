/*
 * Who an effect is aimed at. The numbers carry the arithmetic of TargetSlotExtensions: concrete
 * slots below 100 (the streamer is slot 1, a guest PlayerN is N), 100 plus a slot is random except
 * it, 200 plus a slot is everyone except it.
 */
namespace Lanlevan.Core.Targeting;

public enum TargetSlot
{
    None = 0,
    Streamer = 1,
    Player2 = 2,
    Player3 = 3,
    Player4 = 4,
    Player5 = 5,
    Player6 = 6,
    Player7 = 7,
    Player8 = 8,
    Player9 = 9,
    Player10 = 10,
    Player11 = 11,
    Player12 = 12,
    Random = 100,
    RandomOthers = 101,
    Everyone = 200,
    EveryoneOthers = 201,
}
