/*
 * Two collision priorities: StopMoving with value 0 and Moving with value 1.
 */
namespace BattleManager
{
    public enum CollisionPriority
    {
        StopMoving,
        Moving
    }
}
