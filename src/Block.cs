namespace BattleManager
{
    /// <summary>
    /// A box on a battle map that units cannot enter.
    /// </summary>
    public class Block
    {
        public AABB aabb;

        public Block(AABB aabb)
        {
            this.aabb = aabb;
        }
    }
}
