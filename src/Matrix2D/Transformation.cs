using UnityEngine;

namespace BattleManager.Matrix2D
{
    /// <summary>
    /// Moves points and directions between world space and an actor's local space on the XZ
    /// plane: local X runs along the heading and local Z along the side vector.
    /// </summary>
    public static class Transformation
    {
        public static Vector3 PointToLocalSpace(Vector3 point, Vector3 heading, Vector3 side, Vector3 position)
        {
            var delta = point - position;
            return new Vector3(Vector3.Dot(delta, heading), 0, Vector3.Dot(delta, side));
        }

        public static Vector3 DirToWorldSpace(Vector3 dir, Vector3 heading, Vector3 side)
        {
            return heading * dir.X + side * dir.Z;
        }
    }
}
