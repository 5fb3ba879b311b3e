/*
 * States raised through ActorMovingStateChangeEvent; a unit that has been stopped reads Stop.
 */
namespace BattleManager
{
    public enum MovingState
    {
        IncrementWaypoint,
        MoveToWaypoint,
        ReachedGoal,
        FutureCollision,
        Stop
    }
}
