/*
 * A start point and a direction; AABB.InsectRay reads only their X and Z.
 */
namespace UnityEngine
{
    public struct Ray
    {
        public Vector3 Position;
        public Vector3 Direction;

        public Ray(Vector3 position, Vector3 direction)
        {
            Position = position;
            Direction = direction;
        }
    }
}
