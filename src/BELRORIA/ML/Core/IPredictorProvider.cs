/*
 * Lets the calculator build its predictor from a model stream through an interface; the managed
 * implementation wraps an XGBoost Predictor read from that stream.
 */
using System.IO;
using BELRORIA.ML.Core.GBM;
using BELRORIA.ML.Core.XGBoost.Util;

namespace BELRORIA.ML.Core
{
    /// <summary>
    /// This exists only so we can inject an xbgoost(native) or a managed xbgoost(for Oculus/Android)
    /// </summary>
    public interface IPredictorProvider
    {
        IPredictor CreateFromRawModelStream(Stream s);
    }

    internal class ManagedPredictorProvider : IPredictorProvider
    {
        public IPredictor CreateFromRawModelStream(Stream s)
        {
            return new ManagedPredictor(s);
        }
    }

    internal class ManagedPredictor : IPredictor
    {
        private BELRORIA.ML.Core.XGBoost.Predictor _predictor;

        public ManagedPredictor(Stream s)
        {
            this._predictor = new BELRORIA.ML.Core.XGBoost.Predictor(s);
        }

        public float[] Predict(float[] data)
        {
            // The input array is wrapped as a feature vector and each prediction output cast to
            // float.
            return System.Array.ConvertAll(this._predictor.Predict(FloatVector_Transformer.FromArray(data, false)), x => (float)x);
        }
    }
}
