namespace BattleManager
{
    /// <summary>
    /// The side that owns an actor: its own group and the enemy group, 0 and 1.
    /// </summary>
    public class Player
    {
        public Player(int myGroup, int enemyGroup)
        {
            MyGroup = myGroup;
            EnemyGroup = enemyGroup;
        }

        public int MyGroup { get; private set; }

        public int EnemyGroup { get; private set; }
    }
}
