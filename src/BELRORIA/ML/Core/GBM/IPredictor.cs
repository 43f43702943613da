namespace BELRORIA.ML.Core.GBM
{
    /// <summary>
    /// A loaded model that turns one feature vector into its outputs. Missing features are NaN.
    /// The calculator uses only index 0 of the result.
    /// </summary>
    public interface IPredictor
    {
        float[] Predict(float[] data);
    }
}
