using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BELRORIA.ML.Core;

namespace BELRORIA.Tools.MakeModel
{
    /// <summary>
    /// Writes the stand-in ML.model: the ModelConfig header, then a hand-made gbtree model in
    /// XGBoost's legacy binary format. The model predicts the fraction of max heart rate from how
    /// far the controllers and headset moved in the last second and in the 10, 30 and 60 s windows.
    /// Usage: dotnet run --project tools/MakeModel -- src/BELRORIA/Resources/ML.model
    /// </summary>
    internal static class Program
    {
        static readonly ushort[] Windows = { 10, 30, 60 };

        // MLMapper layout with no body fields: blocks (frame, then one per window) of three
        // devices (HMD, left, right) of 13 floats: linear velocity, linear acceleration, angular
        // velocity, angular acceleration (3 each), then distance.
        const int DeviceFloats = 13;
        const int DistanceOffset = 12;
        const int Hmd = 0, Left = 1, Right = 2;
        static readonly int NumFeatures = DeviceFloats * 3 * (1 + Windows.Length);

        const float BaseScore = 0.55f;

        struct Node
        {
            public int Parent, Left, Right, Feature;
            public bool DefaultLeft;
            public float Value;
        }

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: MakeModel <output file>");
                return 2;
            }

            var config = new ModelConfig
            {
                Windows = Windows,
                UseDistance = true,
                PrefillWindows = true,
            };

            // Speed levels (m/s) still | light | active | intense, for the controllers and the
            // headset. Frame distance is metres in about one second; a window's is the sum of its
            // one-second distances, so its thresholds scale with its length.
            float[] hand = { 0.25f, 1.0f, 2.5f };
            float[] head = { 0.05f, 0.2f, 0.5f };

            var trees = new List<Node[]>();
            foreach (int device in new[] { Left, Right })
            {
                trees.Add(Levels(Feature(0, device), hand, 1, -0.02f, 0f, 0.02f, 0.03f));
                trees.Add(Levels(Feature(1, device), hand, Windows[0], -0.02f, 0f, 0.02f, 0.04f));
                trees.Add(Levels(Feature(2, device), hand, Windows[1], -0.03f, 0f, 0.03f, 0.05f));
                trees.Add(Levels(Feature(3, device), hand, Windows[2], -0.02f, 0f, 0.02f, 0.04f));
            }
            trees.Add(Levels(Feature(2, Hmd), head, Windows[1], -0.01f, 0f, 0.02f, 0.03f));

            using (var stream = File.Create(args[0]))
            {
                config.WriteToStream(stream);
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    WriteModel(writer, trees);
                }
            }

            Console.WriteLine($"Wrote {args[0]}: {trees.Count} trees over {NumFeatures} features");
            return 0;
        }

        /// <summary>
        /// The distance feature of a device in a block (0 = frame, 1.. = windows).
        /// </summary>
        static int Feature(int block, int device)
        {
            return block * DeviceFloats * 3 + device * DeviceFloats + DistanceOffset;
        }

        /// <summary>
        /// A depth-2 tree giving one leaf per speed level. A missing value takes the default
        /// branches to the "light" leaf, which adds nothing.
        /// </summary>
        static Node[] Levels(int feature, float[] speeds, float seconds, float still, float light, float active, float intense)
        {
            const int none = -1;
            return new[]
            {
                new Node { Parent = none, Left = 1, Right = 2, Feature = feature, DefaultLeft = true, Value = speeds[1] * seconds },
                new Node { Parent = 0, Left = 3, Right = 4, Feature = feature, DefaultLeft = false, Value = speeds[0] * seconds },
                new Node { Parent = 0, Left = 5, Right = 6, Feature = feature, DefaultLeft = true, Value = speeds[2] * seconds },
                new Node { Parent = 1, Left = none, Right = none, Value = still },
                new Node { Parent = 1, Left = none, Right = none, Value = light },
                new Node { Parent = 2, Left = none, Right = none, Value = active },
                new Node { Parent = 2, Left = none, Right = none, Value = intense },
            };
        }

        static void WriteModel(BinaryWriter w, List<Node[]> trees)
        {
            // Learner parameters, 136 bytes: base_score (a margin before 1.0), num_feature,
            // num_class, saved_with_pbuffer, contain_eval_metrics, major and minor version (0 = legacy)
            // and 27 reserved ints.
            w.Write(BaseScore);
            w.Write((uint)NumFeatures);
            WriteZeros(w, 3 + 2 + 27);
            WriteString(w, "reg:squarederror");
            WriteString(w, "gbtree");

            // GBTree parameters, 160 bytes: num_trees, num_roots, num_feature, padding,
            // num_pbuffer (int64), num_output_group, size_leaf_vector, 31 reserved ints, padding.
            w.Write(trees.Count);
            w.Write(1);
            w.Write(NumFeatures);
            w.Write(0);
            w.Write(0L);
            w.Write(1);
            w.Write(0);
            WriteZeros(w, 32);

            foreach (var nodes in trees)
            {
                // Tree parameters, 148 bytes: num_roots, num_nodes, num_deleted, max_depth,
                // num_feature, size_leaf_vector, 31 reserved ints.
                w.Write(1);
                w.Write(nodes.Length);
                w.Write(0);
                w.Write(2);
                w.Write(NumFeatures);
                w.Write(0);
                WriteZeros(w, 31);

                for (int i = 0; i < nodes.Length; i++)
                {
                    var n = nodes[i];
                    bool isLeftChild = n.Parent >= 0 && nodes[n.Parent].Left == i;
                    w.Write(n.Parent < 0 ? -1 : (isLeftChild ? (int)((uint)n.Parent | 0x80000000u) : n.Parent));
                    w.Write(n.Left);
                    w.Write(n.Right);
                    w.Write(n.Left == -1 ? 0 : (int)((uint)n.Feature | (n.DefaultLeft ? 0x80000000u : 0u)));
                    w.Write(n.Value);
                }

                // Node statistics (loss_chg, sum_hess, base_weight, leaf_child_cnt): unused.
                WriteZeros(w, 4 * nodes.Length);
            }

            // tree_info: every tree belongs to output group 0.
            WriteZeros(w, trees.Count);
        }

        static void WriteString(BinaryWriter w, string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            w.Write((ulong)bytes.Length);
            w.Write(bytes);
        }

        static void WriteZeros(BinaryWriter w, int ints)
        {
            for (int i = 0; i < ints; i++)
            {
                w.Write(0);
            }
        }
    }
}
