/*
 * Keys of the values AttriComponent stores; Battle sets moveSpeed.
 */
namespace BattleManager
{
    public enum AttriType
    {
        moveSpeed
    }
}
