/*
 * Converts the core model's three-component vector into Unity types, either as a position-style
 * vector or as a rotation.
 */
namespace BELRORIA.Fit.Unity.Utilities
{
    using UnityEngine;

    public static class BELRORIAExtensions
    {
        public static Vector3 AsUnityVector3(this BELRORIA.Fit.Core.Models.Vector3 BELRORIAVector3)
        {
#pragma warning disable RCS1159 // Use EqualityComparer<T>.Default.
            return new Vector3(BELRORIAVector3.X, BELRORIAVector3.Y, BELRORIAVector3.Z);
#pragma warning restore RCS1159 // Use EqualityComparer<T>.Default.
        }

        public static Quaternion AsUnityQuaternion(this BELRORIA.Fit.Core.Models.Vector3 BELRORIAEulerAngles)
        {
            // The components are read as Euler angles in degrees; for example (0, 90, 0) gives a
            // quarter turn about the vertical axis.
            return Quaternion.Euler(BELRORIAEulerAngles.X, BELRORIAEulerAngles.Y, BELRORIAEulerAngles.Z);
        }
    }
}
