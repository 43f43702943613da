/*
 * A quaternion value type of four floats, with conversions to Euler angles and to angle-axis form
 * in degrees, an inverse and a Hamilton product. ToAngleAxis hands the work to ToAxisAngleRad,
 * which works in radians, and then converts the angle. No method changes the struct it is called
 * on; each one returns new values.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BELRORIA.Fit.Core.Models
{
    [Serializable]
    public struct Quat
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public bool Equals(Quat q)
        {
            // Floats are compared exactly, so a quaternion holding NaN never equals itself.
            return X == q.X && Y == q.Y && Z == q.Z && W == q.W;
        }

        public bool IsZero()
        {
            return X == 0f && Y == 0f && Z == 0f && W == 0f;
        }

        public Vector3 ToEuler()
        {
            Vector3 result = default;
            Quat q = this;
            double normSquared = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
            // Scaling the pole threshold by normSquared lets non-unit quaternions be tested; past
            // 0.4995 the pitch is near ±90°, where asin becomes unstable, so pitch is pinned and Z
            // is set to zero.
            float poleTest = (float)(q.X * q.W - q.Y * q.Z);
            if (poleTest > 0.49950000643730164 * normSquared)
            {
                result.X = 1.57079637f;
                result.Y = (float)(2.0 * Math.Atan2(q.Y, q.X));
                result.Z = 0f;
            }
            else if (poleTest < -0.49950000643730164 * normSquared)
            {
                result.X = -1.57079637f;
                result.Y = (float)(-2.0 * Math.Atan2(q.Y, q.X));
                result.Z = 0f;
            }
            else
            {
                // This branch assumes a unit quaternion.
                result.X = (float)Math.Asin(2f * (q.W * q.X - q.Y * q.Z));
                result.Y = (float)Math.Atan2(2f * q.W * q.Y + 2f * q.Z * q.X, 1f - 2f * (q.X * q.X + q.Y * q.Y));
                result.Z = (float)Math.Atan2(2f * q.W * q.Z + 2f * q.X * q.Y, 1f - 2f * (q.Z * q.Z + q.X * q.X));
            }
            // Converts radians to degrees, for example 1.5707964 × 57.29578 ≈ 90.
            result.X *= 57.29578f;
            result.Y *= 57.29578f;
            result.Z *= 57.29578f;
            // The % operator keeps the sign, so results lie in (-360, 360) rather than being
            // wrapped to be positive.
            result.X %= 360f;
            result.Y %= 360f;
            result.Z %= 360f;
            return result;
        }

        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            ToAxisAngleRad(this, out axis, out angle);
            angle *= 57.29578f;
        }

        public Quat Inverse()
        {
            Quat q = this;
            float normSquared = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
            // A zero quaternion is returned unchanged to avoid dividing by zero.
            if (normSquared == 0f)
            {
                return q;
            }
            // The inverse is the conjugate divided by the squared norm, for example (0,0,1,1)
            // becomes (0,0,-0.5,0.5).
            float invNorm = 1f / normSquared;
            Quat result = default(Quat);
            result.X = q.X * -invNorm;
            result.Y = q.Y * -invNorm;
            result.Z = q.Z * -invNorm;
            result.W = q.W * invNorm;
            return result;
        }

        public Quat MultBy(Quat q)
        {
            Quat result = default(Quat);
            // Hamilton product this × q, so the order of the operands matters.
            result.X = W * q.X + X * q.W + Y * q.Z - Z * q.Y;
            result.Y = W * q.Y + Y * q.W + Z * q.X - X * q.Z;
            result.Z = W * q.Z + Z * q.W + X * q.Y - Y * q.X;
            result.W = W * q.W - X * q.X - Y * q.Y - Z * q.Z;
            return result;
        }

        private static void ToAxisAngleRad(Quat q, out Vector3 axis, out float angle)
        {
            // Normalizes only when |W| exceeds 1, which keeps Acos defined.
            if (Math.Abs(q.W) > 1f)
            {
                float invNorm = 1f / (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
                q.X *= invNorm;
                q.Y *= invNorm;
                q.Z *= invNorm;
                q.W *= invNorm;
            }
            angle = 2f * (float)Math.Acos(q.W);
            float sinHalfAngle = (float)Math.Sqrt(1.0 - q.W * q.W);
            // Near a zero angle the axis is undefined, so the X axis is used; the identity
            // quaternion gives angle 0 and axis (1,0,0).
            if (sinHalfAngle > 0.0001f)
            {
                axis = new Vector3
                {
                    X = q.X / sinHalfAngle,
                    Y = q.Y / sinHalfAngle,
                    Z = q.Z / sinHalfAngle
                };
            }
            else
            {
                axis = new Vector3
                {
                    X = 1f,
                    Y = 0f,
                    Z = 0f
                };
            }
        }
    }
}
