/*
 * Adapts float or double arrays to the FloatVector feature interface, giving each feature as a
 * double, or NaN where it counts as missing. The two pairs differ only in how missing is decided:
 * by a zero flag or by a chosen sentinel value.
 */
namespace BELRORIA.ML.Core.XGBoost.Util
{
    /// <summary>
    /// FloatVector wrappers over plain arrays. The arrays are not copied, so changing one after
    /// wrapping changes what the model sees.
    /// </summary>
    internal static class FloatVectorArrayImplementation
    {
        /// <summary>
        /// NaN is always missing; with treatsZeroAsNA, 0 is missing too.
        /// </summary>
        internal class FVecFloatArrayImpl : FloatVector
        {
            private readonly float[] _values;
            private readonly bool _treatsZeroAsNA;

            public FVecFloatArrayImpl(float[] values, bool treatsZeroAsNA)
            {
                _values = values;
                _treatsZeroAsNA = treatsZeroAsNA;
            }

            /// <summary>
            /// An index at or past the array's end reads as NaN, so an array shorter than the
            /// model's feature count leaves its trailing features missing.
            /// </summary>
            public double FValue(int index)
            {
                if (index >= _values.Length)
                    return double.NaN;
                double value = _values[index];
                return (_treatsZeroAsNA && value == 0) ? double.NaN : value;
            }
        }

        internal class FVecDoubleArrayImpl : FloatVector
        {
            private readonly double[] _values;
            private readonly bool _treatsZeroAsNA;

            public FVecDoubleArrayImpl(double[] values, bool treatsZeroAsNA)
            {
                _values = values;
                _treatsZeroAsNA = treatsZeroAsNA;
            }

            public double FValue(int index)
            {
                if (index >= _values.Length)
                    return double.NaN;
                double value = _values[index];
                return (_treatsZeroAsNA && value == 0) ? double.NaN : value;
            }
        }

        /// <summary>
        /// NaN is always missing, and so is any value equal to naValue.
        /// </summary>
        internal class FloatVectorFloatArrayImplement : FloatVector
        {
            private readonly float[] _values;
            private readonly float _naValue;

            public FloatVectorFloatArrayImplement(float[] values, float naValue)
            {
                _values = values;
                _naValue = naValue;
            }

            /// <summary>
            /// Example with naValue -1: {-1, 2.5} gives NaN at index 0, 2.5 at index 1 and NaN at
            /// index 5. Both the float value and naValue are widened to double, so the comparison
            /// is exact.
            /// </summary>
            public double FValue(int index)
            {
                if (index >= _values.Length)
                    return double.NaN;
                double value = _values[index];
                return (value == _naValue) ? double.NaN : value;
            }
        }

        internal class FloatVectorDoubleArrayImplement : FloatVector
        {
            private readonly double[] _values;
            private readonly double _naValue;

            public FloatVectorDoubleArrayImplement(double[] values, double naValue)
            {
                _values = values;
                _naValue = naValue;
            }

            /// <summary>
            /// A NaN naValue marks nothing extra, since NaN never compares equal; NaN entries still
            /// come out as NaN.
            /// </summary>
            public double FValue(int index)
            {
                if (index >= _values.Length)
                    return double.NaN;
                double value = _values[index];
                return (value == _naValue) ? double.NaN : value;
            }
        }
    }
}
