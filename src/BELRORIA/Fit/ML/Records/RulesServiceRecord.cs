/*
 * Builds flat float arrays from tracking samples and optional scalar values, with the layout set
 * by the flags on a FilterParserWatcher, and computes a sex-dependent energy figure. NewTest and
 * ConnectTest walk three DeviceSample values in the same fixed block order. For the same parser,
 * the sample part of NewTest's array lines up slot for slot with ConnectTest's array. ConnectTest
 * writes NaN where a sample is absent. FillTest does not use the parser. The class also exposes a
 * static instance field through two accessors.
 */
namespace BELRORIA.Fit.ML.Records
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using biz.Descriptors;
    using biz.Watchers;
    using BELRORIA.Fit.Core.Models.TrackingSample;

    /// <summary>
    /// Holds static helpers, plus a static RulesServiceRecord field reached through InsertExporter
    /// and PostExporter.
    /// </summary>
    internal class RulesServiceRecord
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float[] NewTest(FilterParserWatcher parser, float connection, float pool, float vis2, float first3, DeviceSample ivk4, DeviceSample attr5, DeviceSample counter6)
        {
            // The array length depends entirely on the parser flags. With every flag set it holds
            // 4 scalars plus 13 values for each of the three samples, 43 in all; with none set it
            // is empty.
            var inputs = new List<float>();
            // The four scalars come first, in the order connection, pool, vis2, first3. A cleared
            // flag drops its slot rather than leaving a gap, so later values shift left.
            if (parser.UseHeight)
            {
                inputs.Add(connection);
            }

            if (parser.UseWeight)
            {
                inputs.Add(pool);
            }

            if (parser.UseSex)
            {
                inputs.Add(vis2);
            }

            if (parser.UseBMI)
            {
                inputs.Add(first3);
            }

            // Each sample contributes one block in a fixed order: linear velocity, linear
            // acceleration, angular velocity, angular acceleration (X, Y, Z each), then distance.
            // Any consumer indexing into the result depends on this order.
            if (parser.IncludeLinearVelocity)
            {
                inputs.AddRange(new float[] { ivk4.LinearVelocity.X, ivk4.LinearVelocity.Y, ivk4.LinearVelocity.Z });
            }

            if (parser.IncludeLinearAccel)
            {
                inputs.AddRange(new float[] { ivk4.LinearAcceleration.X, ivk4.LinearAcceleration.Y, ivk4.LinearAcceleration.Z });
            }

            if (parser.IncludeAngularVelocity)
            {
                inputs.AddRange(new float[] { ivk4.AngularVelocity.X, ivk4.AngularVelocity.Y, ivk4.AngularVelocity.Z });
            }

            if (parser.IncludeAngularAccel)
            {
                inputs.AddRange(new float[] { ivk4.AngularAcceleration.X, ivk4.AngularAcceleration.Y, ivk4.AngularAcceleration.Z });
            }

            // Distance is a single value, so a sample's block is 3, 6, 9, 12 or 13 wide, or 1 when
            // only distance is on.
            if (parser.UseDistance)
            {
                inputs.Add(ivk4.DistanceTravelled);
            }

            // The attr5 block repeats the ivk4 block's layout under the same flags, so both blocks
            // always have the same width.
            if (parser.IncludeLinearVelocity)
            {
                inputs.AddRange(new float[] { attr5.LinearVelocity.X, attr5.LinearVelocity.Y, attr5.LinearVelocity.Z });
            }

            if (parser.IncludeLinearAccel)
            {
                inputs.AddRange(new float[] { attr5.LinearAcceleration.X, attr5.LinearAcceleration.Y, attr5.LinearAcceleration.Z });
            }

            if (parser.IncludeAngularVelocity)
            {
                inputs.AddRange(new float[] { attr5.AngularVelocity.X, attr5.AngularVelocity.Y, attr5.AngularVelocity.Z });
            }

            if (parser.IncludeAngularAccel)
            {
                inputs.AddRange(new float[] { attr5.AngularAcceleration.X, attr5.AngularAcceleration.Y, attr5.AngularAcceleration.Z });
            }

            if (parser.UseDistance)
            {
                inputs.Add(attr5.DistanceTravelled);
            }

            // counter6 gives the third and last block, again with the same layout.
            if (parser.IncludeLinearVelocity)
            {
                inputs.AddRange(new float[] { counter6.LinearVelocity.X, counter6.LinearVelocity.Y, counter6.LinearVelocity.Z });
            }

            if (parser.IncludeLinearAccel)
            {
                inputs.AddRange(new float[] { counter6.LinearAcceleration.X, counter6.LinearAcceleration.Y, counter6.LinearAcceleration.Z });
            }

            if (parser.IncludeAngularVelocity)
            {
                inputs.AddRange(new float[] { counter6.AngularVelocity.X, counter6.AngularVelocity.Y, counter6.AngularVelocity.Z });
            }

            if (parser.IncludeAngularAccel)
            {
                inputs.AddRange(new float[] { counter6.AngularAcceleration.X, counter6.AngularAcceleration.Y, counter6.AngularAcceleration.Z });
            }

            if (parser.UseDistance)
            {
                inputs.Add(counter6.DistanceTravelled);
            }

            return inputs.ToArray();
        }

        /// <summary>
        /// Produces the same block layout as the sample part of NewTest, with no leading scalars:
        /// up to 39 values with every flag set. A null sample still fills its slots, so the length
        /// never depends on which samples are present.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float[] ConnectTest(FilterParserWatcher parser, DeviceSample? ord, DeviceSample? rule, DeviceSample? col2)
        {
            var masks = new List<float>();
            // When ord is null each slot gets NaN instead of a value. For example, with only
            // linear velocity on and ord null, the first three entries are NaN, NaN, NaN.
            if (parser.IncludeLinearVelocity)
            {
                masks.AddRange(new float[] { ord.HasValue ? ord.GetValueOrDefault().LinearVelocity.X : float.NaN, ord.HasValue ? ord.GetValueOrDefault().LinearVelocity.Y : float.NaN, ord.HasValue ? ord.GetValueOrDefault().LinearVelocity.Z : float.NaN });
            }

            if (parser.IncludeLinearAccel)
            {
                masks.AddRange(new float[] { ord.HasValue ? ord.GetValueOrDefault().LinearAcceleration.X : float.NaN, ord.HasValue ? ord.GetValueOrDefault().LinearAcceleration.Y : float.NaN, ord.HasValue ? ord.GetValueOrDefault().LinearAcceleration.Z : float.NaN });
            }

            if (parser.IncludeAngularVelocity)
            {
                masks.AddRange(new float[] { ord.HasValue ? ord.GetValueOrDefault().AngularVelocity.X : float.NaN, ord.HasValue ? ord.GetValueOrDefault().AngularVelocity.Y : float.NaN, ord.HasValue ? ord.GetValueOrDefault().AngularVelocity.Z : float.NaN });
            }

            if (parser.IncludeAngularAccel)
            {
                masks.AddRange(new float[] { ord.HasValue ? ord.GetValueOrDefault().AngularAcceleration.X : float.NaN, ord.HasValue ? ord.GetValueOrDefault().AngularAcceleration.Y : float.NaN, ord.HasValue ? ord.GetValueOrDefault().AngularAcceleration.Z : float.NaN });
            }

            // A null sample's distance slot is also filled with NaN, keeping the block width equal
            // to NewTest's.
            if (parser.UseDistance)
            {
                masks.Add(ord.HasValue ? ord.GetValueOrDefault().DistanceTravelled : float.NaN);
            }

            // rule fills the second block under the same flags and NaN rule as ord.
            if (parser.IncludeLinearVelocity)
            {
                masks.AddRange(new float[] { rule.HasValue ? rule.GetValueOrDefault().LinearVelocity.X : float.NaN, rule.HasValue ? rule.GetValueOrDefault().LinearVelocity.Y : float.NaN, rule.HasValue ? rule.GetValueOrDefault().LinearVelocity.Z : float.NaN });
            }

            if (parser.IncludeLinearAccel)
            {
                masks.AddRange(new float[] { rule.HasValue ? rule.GetValueOrDefault().LinearAcceleration.X : float.NaN, rule.HasValue ? rule.GetValueOrDefault().LinearAcceleration.Y : float.NaN, rule.HasValue ? rule.GetValueOrDefault().LinearAcceleration.Z : float.NaN });
            }

            if (parser.IncludeAngularVelocity)
            {
                masks.AddRange(new float[] { rule.HasValue ? rule.GetValueOrDefault().AngularVelocity.X : float.NaN, rule.HasValue ? rule.GetValueOrDefault().AngularVelocity.Y : float.NaN, rule.HasValue ? rule.GetValueOrDefault().AngularVelocity.Z : float.NaN });
            }

            if (parser.IncludeAngularAccel)
            {
                masks.AddRange(new float[] { rule.HasValue ? rule.GetValueOrDefault().AngularAcceleration.X : float.NaN, rule.HasValue ? rule.GetValueOrDefault().AngularAcceleration.Y : float.NaN, rule.HasValue ? rule.GetValueOrDefault().AngularAcceleration.Z : float.NaN });
            }

            if (parser.UseDistance)
            {
                masks.Add(rule.HasValue ? rule.GetValueOrDefault().DistanceTravelled : float.NaN);
            }

            // col2 fills the third block.
            if (parser.IncludeLinearVelocity)
            {
                masks.AddRange(new float[] { col2.HasValue ? col2.GetValueOrDefault().LinearVelocity.X : float.NaN, col2.HasValue ? col2.GetValueOrDefault().LinearVelocity.Y : float.NaN, col2.HasValue ? col2.GetValueOrDefault().LinearVelocity.Z : float.NaN });
            }

            if (parser.IncludeLinearAccel)
            {
                masks.AddRange(new float[] { col2.HasValue ? col2.GetValueOrDefault().LinearAcceleration.X : float.NaN, col2.HasValue ? col2.GetValueOrDefault().LinearAcceleration.Y : float.NaN, col2.HasValue ? col2.GetValueOrDefault().LinearAcceleration.Z : float.NaN });
            }

            if (parser.IncludeAngularVelocity)
            {
                masks.AddRange(new float[] { col2.HasValue ? col2.GetValueOrDefault().AngularVelocity.X : float.NaN, col2.HasValue ? col2.GetValueOrDefault().AngularVelocity.Y : float.NaN, col2.HasValue ? col2.GetValueOrDefault().AngularVelocity.Z : float.NaN });
            }

            if (parser.IncludeAngularAccel)
            {
                masks.AddRange(new float[] { col2.HasValue ? col2.GetValueOrDefault().AngularAcceleration.X : float.NaN, col2.HasValue ? col2.GetValueOrDefault().AngularAcceleration.Y : float.NaN, col2.HasValue ? col2.GetValueOrDefault().AngularAcceleration.Z : float.NaN });
            }

            if (parser.UseDistance)
            {
                masks.Add(col2.HasValue ? col2.GetValueOrDefault().DistanceTravelled : float.NaN);
            }

            return masks.ToArray();
        }

        /// <summary>
        /// The result is a per-60 figure scaled by age. Each branch is a linear formula in org3 and
        /// coord plus a weight term, divided by 4.184.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float FillTest(float coord, float? weight, int? sex, float org3, float age)
        {
            float bmr = 0.0f;
            // A null sex compares unequal to 0, so null goes to the else branch along with every
            // nonzero value.
            if (sex == 0)
            {
                // Example with org3 = 100, coord = 30 and weight null: rest = -20.4022 + 44.72 -
                // 3.789 = 20.5288.
                var rest = -20.4022 + 0.4472 * org3 - 0.1263 * coord;
                var organic = 0.074;
                double? result = weight;
                double? objects = result;
                // Continuing the example, table is null, so 0.074 * 29 = 2.146 is added, giving
                // 22.6748 / 4.184 ≈ 5.4194.
                double? table = objects.HasValue ? organic * objects.GetValueOrDefault() : (double?)null;
                // When weight is null, 29 is weighted in its place. The 4.184
                // divisor converts kilojoules to kilocalories.
                bmr = (float)((rest + (table.HasValue ? table.GetValueOrDefault() : organic * 29)) / 4.184);
            }
            else
            {
                // This branch uses its own coefficients; coord enters with a positive sign here,
                // unlike the sex == 0 branch.
                var test = -55.0969 + 0.6309 * org3 + 0.1988 * coord;
                var control = 0.2017;
                double? result = weight;
                double? objects = result;
                // A null weight falls back to 29 in this branch as well, here multiplied by
                // 0.2017.
                double? base_ = objects.HasValue ? control * objects.GetValueOrDefault() : (double?)null;
                bmr = (float)((test + (base_.HasValue ? base_.GetValueOrDefault() : control * 29)) / 4.184);
            }

            // Dividing by 60 and multiplying by age scales the figure. In the example above, age =
            // 60 returns about 5.4194, and age = 30 returns half that.
            return bmr / 60 * age;
        }

        /// <summary>
        /// A static slot that InsertExporter tests for null and PostExporter returns.
        /// </summary>
        private static RulesServiceRecord InitExporter;

        /// <summary>
        /// Every instantiation calls CollectionReponseDescriptor.CancelRole before returning.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RulesServiceRecord()
        {
            CollectionReponseDescriptor.CancelRole();
        }

        #pragma warning disable SA1204

        /// <summary>
        /// Reports true while InitExporter is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool InsertExporter()
        {
            return InitExporter == null;
        }

        /// <summary>
        /// Returns InitExporter as it stands, which is null whenever InsertExporter reports true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static RulesServiceRecord PostExporter()
        {
            return InitExporter;
        }
    }
}
