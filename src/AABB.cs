using System;
using UnityEngine;

namespace BattleManager
{
    /// <summary>
    /// An axis-aligned box from min to max.
    /// </summary>
    public class AABB
    {
        public AABB(Vector3 min, Vector3 max)
        {
            Bounds = new Vector3[] { min, max };
        }

        /// <summary>
        /// { min, max }.
        /// </summary>
        public Vector3[] Bounds { get; private set; }

        /// <summary>
        /// Slab test on the XZ plane: true when the ray meets the box between 0 and distance. A ray
        /// that starts inside the box counts.
        /// </summary>
        public bool InsectRay(Ray ray, float distance)
        {
            float enter = 0.0f;
            float exit = distance;
            if (!clipSlab(ray.Position.X, ray.Direction.X, Bounds[0].X, Bounds[1].X, ref enter, ref exit))
            {
                return false;
            }
            return clipSlab(ray.Position.Z, ray.Direction.Z, Bounds[0].Z, Bounds[1].Z, ref enter, ref exit);
        }

        static bool clipSlab(float origin, float dir, float min, float max, ref float enter, ref float exit)
        {
            if (dir == 0.0f)
            {
                return origin >= min && origin <= max;
            }
            var t1 = (min - origin) / dir;
            var t2 = (max - origin) / dir;
            enter = Math.Max(enter, Math.Min(t1, t2));
            exit = Math.Min(exit, Math.Max(t1, t2));
            return enter <= exit;
        }
    }
}
