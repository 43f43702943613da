using System;
using BELRORIA.ML.Core.XGBoost.Util;

namespace BELRORIA.ML.Core.GBM
{
    /// <summary>
    /// The booster part of a legacy binary XGBoost model: it reads its own section of the stream
    /// and returns one raw margin per output group, before base_score and the objective's
    /// transform.
    /// </summary>
    internal abstract class GradBooster
    {
        /// <summary>
        /// Only "gbtree" is supported. gblinear and dart models throw NotSupportedException.
        /// </summary>
        public static GradBooster Create(string name)
        {
            if (name == "gbtree")
                return new GBTree();
            throw new NotSupportedException("Unsupported booster: " + name);
        }

        /// <summary>
        /// withPBuffer is the learner's saved_with_pbuffer flag; the prediction buffer it marks is
        /// skipped.
        /// </summary>
        public abstract void LoadModel(ModelReader reader, bool withPBuffer);

        public abstract double[] Predict(FloatVector feat);
    }
}
