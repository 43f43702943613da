/*
 * Turns tracking data into flat float arrays and a single float score. InterruptTag and AddTag
 * each read on/off flags from a ProccesorReponseAdapter to decide which values to emit. Both emit
 * the same per-sample block, in the same order, for each of three DeviceSample values.
 * InterruptTag can also put up to four scalar values in front of those blocks. AddTag writes NaN
 * wherever a sample is missing. PublishTag combines five numbers into one value, using one of two
 * coefficient sets. A static field, read through SelectWorker and RunWorker, holds an optional
 * shared instance.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BELRORIA.Fit.ML.Adapter;
using BELRORIA.Fit.ML.Composer;
using DeviceSample = BELRORIA.Fit.Core.Models.TrackingSample.DeviceSample;

namespace BELRORIA.Fit.ML.Candidates
{
    /// <summary>
    /// Static helpers plus one static instance slot. The helpers keep no state between calls, so
    /// their output depends only on their arguments.
    /// </summary>
    internal class ParamsSerializerCandidate
    {        
        /// <summary>
        /// Output order is fixed: the enabled scalars first (height flag, weight flag, sex flag,
        /// BMI flag), then one block each for reference4, ivk5 and pred6. With every flag set the
        /// array holds 4 + 3 × 13 = 43 floats.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float[] InterruptTag(ProccesorReponseAdapter value, float selection, float util, float setup2, float second3, DeviceSample reference4, DeviceSample ivk5, DeviceSample pred6)
        {
            // Gathered in a list because the final length depends on how many flags are set.
            List<float> result = new List<float>();
            // The four scalar flags are independent of each other. A cleared flag drops its value
            // entirely rather than leaving a gap, so every later position shifts down by one.
            if (value.UseHeight)
            {
                result.Add(selection);
            }
            if (value.UseWeight)
            {
                result.Add(util);
            }
            if (value.UseSex)
            {
                result.Add(setup2);
            }
            if (value.UseBMI)
            {
                result.Add(second3);
            }
            // Per-sample block order: linear velocity XYZ, linear acceleration XYZ, angular
            // velocity XYZ, angular acceleration XYZ, then distance. Each enabled vector flag
            // contributes three floats.
            if (value.IncludeLinearVelocity)
            {
                result.AddRange(new float[]
                {
          reference4.LinearVelocity.X,
          reference4.LinearVelocity.Y,
          reference4.LinearVelocity.Z
                });
            }
            if (value.IncludeLinearAccel)
            {
                result.AddRange(new float[]
                {
          reference4.LinearAcceleration.X,
          reference4.LinearAcceleration.Y,
          reference4.LinearAcceleration.Z
                });
            }
            if (value.IncludeAngularVelocity)
            {
                result.AddRange(new float[]
                {
          reference4.AngularVelocity.X,
          reference4.AngularVelocity.Y,
          reference4.AngularVelocity.Z
                });
            }
            if (value.IncludeAngularAccel)
            {
                result.AddRange(new float[]
                {
          reference4.AngularAcceleration.X,
          reference4.AngularAcceleration.Y,
          reference4.AngularAcceleration.Z
                });
            }
            // Distance always closes a sample's block, after all four vectors.
            if (value.UseDistance)
            {
                result.Add(reference4.DistanceTravelled);
            }
            // ivk5 is checked against the same flags in the same order as reference4. This keeps
            // its block the same length and layout, and it starts right where reference4's block
            // ends.
            if (value.IncludeLinearVelocity)
            {
                result.AddRange(new float[]
                {
          ivk5.LinearVelocity.X,
          ivk5.LinearVelocity.Y,
          ivk5.LinearVelocity.Z
                });
            }
            if (value.IncludeLinearAccel)
            {
                result.AddRange(new float[]
                {
          ivk5.LinearAcceleration.X,
          ivk5.LinearAcceleration.Y,
          ivk5.LinearAcceleration.Z
                });
            }
            if (value.IncludeAngularVelocity)
            {
                result.AddRange(new float[]
                {
          ivk5.AngularVelocity.X,
          ivk5.AngularVelocity.Y,
          ivk5.AngularVelocity.Z
                });
            }
            if (value.IncludeAngularAccel)
            {
                result.AddRange(new float[]
                {
          ivk5.AngularAcceleration.X,
          ivk5.AngularAcceleration.Y,
          ivk5.AngularAcceleration.Z
                });
            }
            if (value.UseDistance)
            {
                result.Add(ivk5.DistanceTravelled);
            }
            // pred6 forms the third and last block, with the same layout as the other two.
            if (value.IncludeLinearVelocity)
            {
                result.AddRange(new float[]
                {
          pred6.LinearVelocity.X,
          pred6.LinearVelocity.Y,
          pred6.LinearVelocity.Z
                });
            }
            if (value.IncludeLinearAccel)
            {
                result.AddRange(new float[]
                {
          pred6.LinearAcceleration.X,
          pred6.LinearAcceleration.Y,
          pred6.LinearAcceleration.Z
                });
            }
            if (value.IncludeAngularVelocity)
            {
                result.AddRange(new float[]
                {
          pred6.AngularVelocity.X,
          pred6.AngularVelocity.Y,
          pred6.AngularVelocity.Z
                });
            }
            if (value.IncludeAngularAccel)
            {
                result.AddRange(new float[]
                {
          pred6.AngularAcceleration.X,
          pred6.AngularAcceleration.Y,
          pred6.AngularAcceleration.Z
                });
            }
            if (value.UseDistance)
            {
                result.Add(pred6.DistanceTravelled);
            }
            // Example: only UseWeight and UseDistance set gives [util, reference4 distance, ivk5
            // distance, pred6 distance], which is 4 floats.
            return result.ToArray();
        }

        /// <summary>
        /// Uses the same three-block layout as InterruptTag but has no scalar prefix, so the
        /// maximum is 3 × 13 = 39 floats. A null sample still fills every enabled slot with NaN.
        /// The array length therefore depends only on the flags, never on which samples are
        /// present.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float[] AddTag(ProccesorReponseAdapter info, DeviceSample? second, DeviceSample? helper, DeviceSample? value2)
        {
            List<float> result = new List<float>();
            if (info.IncludeLinearVelocity)
            {
                // Each component tests for null separately. A missing sample yields three NaNs
                // here, not an empty entry.
                result.AddRange(new float[]
                {
          ((second != null) ? second.GetValueOrDefault().LinearVelocity.X : float.NaN),
          ((second != null) ? second.GetValueOrDefault().LinearVelocity.Y : float.NaN),
          ((second != null) ? second.GetValueOrDefault().LinearVelocity.Z : float.NaN)
                });
            }
            if (info.IncludeLinearAccel)
            {
                result.AddRange(new float[]
                {
          ((second != null) ? second.GetValueOrDefault().LinearAcceleration.X : float.NaN),
          ((second != null) ? second.GetValueOrDefault().LinearAcceleration.Y : float.NaN),
          ((second != null) ? second.GetValueOrDefault().LinearAcceleration.Z : float.NaN)
                });
            }
            if (info.IncludeAngularVelocity)
            {
                result.AddRange(new float[]
                {
          ((second != null) ? second.GetValueOrDefault().AngularVelocity.X : float.NaN),
          ((second != null) ? second.GetValueOrDefault().AngularVelocity.Y : float.NaN),
          ((second != null) ? second.GetValueOrDefault().AngularVelocity.Z : float.NaN)
                });
            }
            if (info.IncludeAngularAccel)
            {
                result.AddRange(new float[]
                {
          ((second != null) ? second.GetValueOrDefault().AngularAcceleration.X : float.NaN),
          ((second != null) ? second.GetValueOrDefault().AngularAcceleration.Y : float.NaN),
          ((second != null) ? second.GetValueOrDefault().AngularAcceleration.Z : float.NaN)
                });
            }
            // Distance falls back to NaN the same way, keeping the block width at 13 when all
            // flags are set.
            if (info.UseDistance)
            {
                result.Add((second != null) ? second.GetValueOrDefault().DistanceTravelled : float.NaN);
            }
            if (info.IncludeLinearVelocity)
            {
                result.AddRange(new float[]
                {
          ((helper != null) ? helper.GetValueOrDefault().LinearVelocity.X : float.NaN),
          ((helper != null) ? helper.GetValueOrDefault().LinearVelocity.Y : float.NaN),
          ((helper != null) ? helper.GetValueOrDefault().LinearVelocity.Z : float.NaN)
                });
            }
            if (info.IncludeLinearAccel)
            {
                result.AddRange(new float[]
                {
          ((helper != null) ? helper.GetValueOrDefault().LinearAcceleration.X : float.NaN),
          ((helper != null) ? helper.GetValueOrDefault().LinearAcceleration.Y : float.NaN),
          ((helper != null) ? helper.GetValueOrDefault().LinearAcceleration.Z : float.NaN)
                });
            }
            if (info.IncludeAngularVelocity)
            {
                result.AddRange(new float[]
                {
          ((helper != null) ? helper.GetValueOrDefault().AngularVelocity.X : float.NaN),
          ((helper != null) ? helper.GetValueOrDefault().AngularVelocity.Y : float.NaN),
          ((helper != null) ? helper.GetValueOrDefault().AngularVelocity.Z : float.NaN)
                });
            }
            if (info.IncludeAngularAccel)
            {
                result.AddRange(new float[]
                {
          ((helper != null) ? helper.GetValueOrDefault().AngularAcceleration.X : float.NaN),
          ((helper != null) ? helper.GetValueOrDefault().AngularAcceleration.Y : float.NaN),
          ((helper != null) ? helper.GetValueOrDefault().AngularAcceleration.Z : float.NaN)
                });
            }
            if (info.UseDistance)
            {
                // The second block's distance slot, NaN when helper is null.
                result.Add((helper != null) ? helper.GetValueOrDefault().DistanceTravelled : float.NaN);
            }
            if (info.IncludeLinearVelocity)
            {
                result.AddRange(new float[]
                {
          ((value2 != null) ? value2.GetValueOrDefault().LinearVelocity.X : float.NaN),
          ((value2 != null) ? value2.GetValueOrDefault().LinearVelocity.Y : float.NaN),
          ((value2 != null) ? value2.GetValueOrDefault().LinearVelocity.Z : float.NaN)
                });
            }
            if (info.IncludeLinearAccel)
            {
                result.AddRange(new float[]
                {
          ((value2 != null) ? value2.GetValueOrDefault().LinearAcceleration.X : float.NaN),
          ((value2 != null) ? value2.GetValueOrDefault().LinearAcceleration.Y : float.NaN),
          ((value2 != null) ? value2.GetValueOrDefault().LinearAcceleration.Z : float.NaN)
                });
            }
            if (info.IncludeAngularVelocity)
            {
                result.AddRange(new float[]
                {
          ((value2 != null) ? value2.GetValueOrDefault().AngularVelocity.X : float.NaN),
          ((value2 != null) ? value2.GetValueOrDefault().AngularVelocity.Y : float.NaN),
          ((value2 != null) ? value2.GetValueOrDefault().AngularVelocity.Z : float.NaN)
                });
            }
            if (info.IncludeAngularAccel)
            {
                result.AddRange(new float[]
                {
          ((value2 != null) ? value2.GetValueOrDefault().AngularAcceleration.X : float.NaN),
          ((value2 != null) ? value2.GetValueOrDefault().AngularAcceleration.Y : float.NaN),
          ((value2 != null) ? value2.GetValueOrDefault().AngularAcceleration.Z : float.NaN)
                });
            }
            if (info.UseDistance)
            {
                // The third block ends the array. Example: only IncludeLinearVelocity set and
                // helper null gives second XYZ, three NaNs, then value2 XYZ, which is 9 floats.
                result.Add((value2 != null) ? value2.GetValueOrDefault().DistanceTravelled : float.NaN);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Computes a weighted sum of reference, attr and cust2 plus a constant, divides it by
        /// 4.184, then scales the result by res3 / 60. The branch on rule selects the constant and
        /// the three weights.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float PublishTag(float reference, float? attr, int? rule, float cust2, float res3)
        {
            float result2 = 0f;
            int? num = rule;
            int num2 = 0;
            // The first branch runs only when rule holds exactly 0. A null rule fails the HasValue
            // test and falls into the else branch, the same as any nonzero value.
            if ((num.GetValueOrDefault() == num2) & (num != null))
            {
                // In this branch reference has a negative weight. In the other branch it has a
                // positive weight.
                double result = -20.4022 + 0.4472 * cust2 - 0.1263 * reference;
                double? num3 = 0.074 * (double?)attr;
                // When attr is null, attr is taken as 29.0 before weighting. A missing attr is therefore
                // not the same as attr = 0, which adds nothing.
                double num4 = (num3 != null) ? num3.GetValueOrDefault() : 0.074 * 29.0;
                // The division by 4.184 is applied to the whole weighted sum, constant included.
                result2 = (float)((result + num4) / 4.184);
            }
            else
            {
                // Used for every rule other than 0, including null, with its own constant and
                // weights.
                double result = -55.0969 + 0.6309 * cust2 + 0.1988 * reference;
                double? num3 = 0.2017 * (double?)attr;
                // Same null fallback of 29.0 for attr as the first branch, weighted by this branch's
                // different attr coefficient.
                double num4 = (num3 != null) ? num3.GetValueOrDefault() : 0.2017 * 29.0;
                result2 = (float)((result + num4) / 4.184);
            }
            // Scales the per-60 value by res3. Example: rule = 0, cust2 = 150, reference = 30,
            // attr = 70, res3 = 10. The sum is −20.4022 + 67.08 − 3.789 + 5.18 = 48.0688. Dividing
            // by 4.184 gives ≈ 11.489, and 11.489 / 60 × 10 ≈ 1.915.
            return result2 / 60f * res3;
        }

        /// <summary>
        /// Static slot for a shared instance. No method shown here assigns it, so it remains null
        /// unless set elsewhere.
        /// </summary>
        private static ParamsSerializerCandidate ForgotWorker;

        /// <summary>
        /// Creating an instance invokes RequestStructComp.IncludeConfiguration() and does nothing
        /// else.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ParamsSerializerCandidate()
            => RequestStructComp.IncludeConfiguration();

        /// <summary>
        /// Returns true while the static slot is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool SelectWorker()
            => ForgotWorker == null;

        /// <summary>
        /// Returns whatever the static slot holds, possibly null. Nothing is created here, so
        /// callers can check SelectWorker first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ParamsSerializerCandidate RunWorker()
            => ForgotWorker;
    }
}
