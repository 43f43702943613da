/*
 * Builds a FloatVector from a float or double array through four overloads, picking the array
 * implementation by element type and by how missing values are marked.
 */
namespace BELRORIA.ML.Core.XGBoost.Util
{
    /// <summary>
    /// a floatvector interface that's compatible with the original XGBoost one is provided.
    /// </summary>
    class FloatVector_Transformer
    {
        /// <summary>
        /// A bool second argument chooses the zero-as-missing form. A numeric one chooses the form
        /// that takes an explicit missing value, so FromArray(arr, 0f) and FromArray(arr, true) use
        /// different implementations.
        /// </summary>
        public static FloatVector FromArray(float[] values, bool treatsZeroAsNA)
        {
            return new FloatVectorArrayImplementation.FVecFloatArrayImpl(values, treatsZeroAsNA);
        }

        public static FloatVector FromArray(double[] values, bool treatsZeroAsNA)
        {
            return new FloatVectorArrayImplementation.FVecDoubleArrayImpl(values, treatsZeroAsNA);
        }

        public static FloatVector FromArray(float[] values, float treatsValueAsNA)
        {
            return new FloatVectorArrayImplementation.FloatVectorFloatArrayImplement(values, treatsValueAsNA);
        }

        public static FloatVector FromArray(double[] values, double treatsValueAsNA)
        {
            return new FloatVectorArrayImplementation.FloatVectorDoubleArrayImplement(values, treatsValueAsNA);
        }
    }
}
