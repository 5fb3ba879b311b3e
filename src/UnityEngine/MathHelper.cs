/*
 * Thin wrappers over System.Math for int and float. Sqrt works in double and narrows the result to
 * float, and the int Abs throws OverflowException for int.MinValue, as Math.Abs does.
 */
using System;

namespace UnityEngine
{
    public static class MathHelper
    {
        public static int Min(int a, int b)
        {
            return Math.Min(a, b);
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static int Abs(int value)
        {
            return Math.Abs(value);
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static float Sqrt(float value)
        {
            return (float)Math.Sqrt(value);
        }
    }
}
