using System.Collections.Generic;
using System.IO;
using BELRORIA.ML.Core.XGBoost.Util;

namespace BELRORIA.ML.Core.GBM
{
    /// <summary>
    /// Gradient boosted trees. A group's raw margin is the sum of the leaf values its trees reach.
    /// </summary>
    internal class GBTree : GradBooster
    {
        private RegTree[][] _groupTrees;

        /// <summary>
        /// Layout: GBTreeModelParam (160 bytes), the trees, tree_info (one int32 output group per
        /// tree), then the prediction buffer if the learner says it was saved.
        /// </summary>
        public override void LoadModel(ModelReader reader, bool withPBuffer)
        {
            int numTrees = reader.ReadInt();
            reader.ReadInt(); // num_roots
            reader.ReadInt(); // num_feature
            reader.ReadInt(); // padding
            long numPBuffer = reader.ReadLong();
            int numOutputGroup = reader.ReadInt();
            int sizeLeafVector = reader.ReadInt();
            reader.ReadIntArray(32); // 31 reserved ints and padding

            if (numTrees < 0 || numOutputGroup < 1)
                throw new InvalidDataException($"Bad gbtree header: {numTrees} trees, {numOutputGroup} output groups");

            var trees = new RegTree[numTrees];
            for (int i = 0; i < numTrees; i++)
            {
                trees[i] = new RegTree(reader);
            }

            int[] treeInfo = reader.ReadIntArray(numTrees);

            if (numPBuffer != 0 && withPBuffer)
            {
                // Two float buffers of this many entries each.
                long size = numOutputGroup * numPBuffer * (sizeLeafVector + 1);
                reader.Skip(4 * size);
                reader.Skip(4 * size);
            }

            var groups = new List<RegTree>[numOutputGroup];
            for (int g = 0; g < numOutputGroup; g++)
            {
                groups[g] = new List<RegTree>();
            }
            for (int i = 0; i < numTrees; i++)
            {
                if (treeInfo[i] < 0 || treeInfo[i] >= numOutputGroup)
                    throw new InvalidDataException($"Tree {i} belongs to output group {treeInfo[i]} of {numOutputGroup}");
                groups[treeInfo[i]].Add(trees[i]);
            }

            _groupTrees = new RegTree[numOutputGroup][];
            for (int g = 0; g < numOutputGroup; g++)
            {
                _groupTrees[g] = groups[g].ToArray();
            }
        }

        public override double[] Predict(FloatVector feat)
        {
            var preds = new double[_groupTrees.Length];
            for (int g = 0; g < _groupTrees.Length; g++)
            {
                double sum = 0;
                foreach (var tree in _groupTrees[g])
                {
                    sum += tree.GetLeafValue(feat);
                }
                preds[g] = sum;
            }
            return preds;
        }
    }
}
