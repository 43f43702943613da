using System;
using System.IO;
using BELRORIA.ML.Core.GBM;
using BELRORIA.ML.Core.XGBoost.Util;

namespace BELRORIA.ML.Core.XGBoost
{
    /// <summary>
    /// Predicts with a model saved in XGBoost's legacy (pre-1.0) binary format: the learner
    /// parameters (136 bytes, optionally after a "binf" signature), the objective name, the booster
    /// name, then the booster. Reading starts at the stream's current position and stops after the
    /// booster; the stream is left open.
    /// </summary>
    public class Predictor
    {
        private readonly GradBooster _gbm;
        private readonly bool _sigmoid;
        /// <summary>
        /// base_score in margin space, added to every raw output before the transform.
        /// </summary>
        private readonly double _baseMargin;

        public Predictor(Stream stream)
        {
            // Not disposed: that would close the caller's stream.
            var reader = new ModelReader(stream);

            sbyte[] first4Bytes = reader.ReadByteArray(4);
            if (first4Bytes.Length < 4)
                throw new EndOfStreamException("No XGBoost model after the model header");
            float baseScore;
            if (first4Bytes[0] == 'b' && first4Bytes[1] == 'i' && first4Bytes[2] == 'n' && first4Bytes[3] == 'f')
                baseScore = reader.ReadFloat();
            else
                baseScore = reader.AsFloat(first4Bytes);
            reader.ReadUnsignedInt(); // num_feature
            reader.ReadInt(); // num_class
            int savedWithPBuffer = reader.ReadInt(); // contain_extra_attrs from 0.7 on; see GBTree
            reader.ReadInt(); // contain_eval_metrics
            uint majorVersion = reader.ReadUnsignedInt();
            reader.ReadUnsignedInt(); // minor_version
            reader.ReadIntArray(27); // reserved

            string objective = reader.ReadString();
            string booster = reader.ReadString();

            switch (objective)
            {
                case "reg:squarederror":
                case "reg:linear":
                case "binary:logitraw":
                    _sigmoid = false;
                    break;
                case "reg:logistic":
                case "binary:logistic":
                    _sigmoid = true;
                    break;
                default:
                    throw new NotSupportedException("Unsupported objective: " + objective);
            }

            // Before 1.0 the saved base_score is already a margin; from 1.0 on it is a
            // probability for the logistic objectives.
            _baseMargin = (majorVersion >= 1 && _sigmoid) ? -Math.Log(1.0 / baseScore - 1.0) : baseScore;

            _gbm = GradBooster.Create(booster);
            _gbm.LoadModel(reader, savedWithPBuffer != 0);
        }

        /// <summary>
        /// One value per output group: the objective's transform of base_score plus the trees'
        /// sum.
        /// </summary>
        public double[] Predict(FloatVector feat)
        {
            double[] preds = _gbm.Predict(feat);
            for (int i = 0; i < preds.Length; i++)
            {
                double margin = preds[i] + _baseMargin;
                preds[i] = _sigmoid ? 1.0 / (1.0 + Math.Exp(-margin)) : margin;
            }
            return preds;
        }
    }
}
