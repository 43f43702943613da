namespace BELRORIA.ML.Core.XGBoost.Util
{
    /// <summary>
    /// One feature vector as the trees read it. FValue returns NaN for a missing value and for an
    /// index past the end, so a vector shorter than the model's feature count is not an error.
    /// </summary>
    public interface FloatVector
    {
        double FValue(int index);
    }
}
