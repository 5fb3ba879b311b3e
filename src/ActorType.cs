namespace BattleManager
{
    /// <summary>
    /// OpenFOW actors are left out of neighbour lists.
    /// </summary>
    public enum ActorType
    {
        Unit,
        OpenFOW
    }
}
