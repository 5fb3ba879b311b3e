/*
 * A mutable value type with component-wise arithmetic. Assigning one copies it, so changing a
 * field of the copy leaves the original alone. Length includes Y even though units move on the XZ
 * plane.
 */
using System;

namespace UnityEngine
{
    /// <summary>
    /// The project's own 3-D vector. Units move on the XZ plane.
    /// </summary>
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero
        {
            get { return new Vector3(0, 0, 0); }
        }

        public static Vector3 Forward
        {
            get { return new Vector3(0, 0, 1); }
        }

        /// <summary>
        /// Example: (3, 0, 4) has LengthSquared 25 and Length 5. Comparing LengthSquared with a
        /// squared distance avoids the square root.
        /// </summary>
        public float Length()
        {
            return (float)Math.Sqrt(LengthSquared());
        }

        public float LengthSquared()
        {
            return X * X + Y * Y + Z * Z;
        }

        /// <summary>
        /// Divides in place by the length; a zero vector turns into NaN components, since 0/0 in
        /// float is NaN.
        /// </summary>
        public void Normalize()
        {
            this = this / Length();
        }

        /// <summary>
        /// Returns a unit-length copy and leaves v as it was; the zero-length case gives NaN here
        /// too.
        /// </summary>
        public static Vector3 Normalize(Vector3 v)
        {
            return v / v.Length();
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3 operator -(Vector3 v)
        {
            return new Vector3(-v.X, -v.Y, -v.Z);
        }

        public static Vector3 operator *(Vector3 v, float f)
        {
            return new Vector3(v.X * f, v.Y * f, v.Z * f);
        }

        public static Vector3 operator *(float f, Vector3 v)
        {
            return v * f;
        }

        /// <summary>
        /// Dividing by zero gives infinities or NaN rather than throwing, as float division does.
        /// </summary>
        public static Vector3 operator /(Vector3 v, float f)
        {
            return new Vector3(v.X / f, v.Y / f, v.Z / f);
        }
    }
}
