using UnityEngine;

namespace BattleManager.Matrix2D
{
    /// <summary>
    /// A 3x3 matrix for 2-D affine transforms: x' = _11·x + _12·y + _13, y' = _21·x + _22·y + _23.
    /// </summary>
    public class C2DMatrix
    {
        public float _11, _12, _13;
        public float _21, _22, _23;
        public float _31, _32, _33;

        public Vector2 TransformVector2Ds(Vector2 point)
        {
            return new Vector2(_11 * point.X + _12 * point.Y + _13, _21 * point.X + _22 * point.Y + _23);
        }
    }
}
