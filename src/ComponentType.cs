/*
 * Keys for Actor.GetComponent; Battle adds one component of each, in this order.
 */
namespace BattleManager
{
    public enum ComponentType
    {
        AttriComponent,
        AIComponent,
        NeighbourComponent,
        MovementComponent
    }
}
