/*
 * A serializable three-float vector with exact component equality, a zero test and a distance from
 * another vector. Distance avoids Math.Sqrt: Sqrt2 approximates the square root by reading the
 * float's bits as an int through FloatIntUnion.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BELRORIA.Fit.Core.Models
{
    [Serializable]
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;
        /// <summary>
        /// Exact float comparison, so 0 and -0 are equal and a NaN component never equals anything.
        /// </summary>
        public bool Equals(Vector3 v)
        {
            return X == v.X && Y == v.Y && Z == v.Z;
        }

        public bool IsZero()
        {
            return X == 0f && Y == 0f && Z == 0f;
        }

        public static float Sqrt2(float z)
        {
            if (z == 0f)
            {
                return 0f;
            }
            FloatIntUnion floatIntUnion = default;
            float halfZ = 0.5f * z;
            floatIntUnion.FloatValue = z;
            // The integer step on the float's bits gives a first guess at 1/sqrt(z), and the next
            // line refines it with one Newton step; multiplying by z then turns it into an
            // approximate sqrt(z).
            floatIntUnion.IntValue = 1597463174 - (floatIntUnion.IntValue >> 1);
            floatIntUnion.FloatValue *= 1.5f - halfZ * floatIntUnion.FloatValue * floatIntUnion.FloatValue;
            return floatIntUnion.FloatValue * z;
        }

        public float DistanceFrom(Vector3 from)
        {
            float dx = X - from.X;
            float dy = Y - from.Y;
            float dz = Z - from.Z;
            // From (3,4,0) to the origin the squared sum is 25, so this returns about 5, not
            // exactly 5.
            return Sqrt2(dx * dx + dy * dy + dz * dz);
        }
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatIntUnion
        {
            /// <summary>
            /// Both fields share the same four bytes, so writing FloatValue and reading IntValue
            /// gives its bit pattern.
            /// </summary>
            [FieldOffset(0)]
            public float FloatValue;

            [FieldOffset(0)]
            public int IntValue;
        }
    }
}
