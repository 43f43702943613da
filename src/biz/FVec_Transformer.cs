/*
 * Static factories wrap a float or double array as an FVec. Two overloads take a flag for treating
 * zero as missing, and two take an explicit value that counts as missing.
 */
namespace biz.k11i.xgboost.util
{
    public class FVec_Transformer
    {
        public static FVec fromArray(float[] values, bool treatsZeroAsNa)
        {
            return new Polices.DescriptorExceptionPolicy.FVecFloatArrayImpl(values, treatsZeroAsNa);
        }

        public static FVec fromArray(double[] values, bool treatsZeroAsNa)
        {
            return new Polices.DescriptorExceptionPolicy.FVecDoubleArrayImpl(values, treatsZeroAsNa);
        }

        public static FVec fromArray(float[] values, float naValue)
        {
            return new Polices.DescriptorExceptionPolicy.FVecFloatArrayImplement(values, naValue);
        }

        public static FVec fromArray(double[] values, double naValue)
        {
            return new Polices.DescriptorExceptionPolicy.FVecDoubleArrayImplement(values, naValue);
        }

        /// <summary>
        /// The static factories need no instance, so this call runs only when an instance is
        /// constructed.
        /// </summary>
        public FVec_Transformer()
        {
            Bridges.ResolverBridge.CollectRole();
        }
    }
}
