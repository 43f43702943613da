using System;
using System.Collections.Generic;
using System.IO;
using BELRORIA.ML.Core.XGBoost.Util;

namespace BELRORIA.ML.Core.GBM
{
    /// <summary>
    /// One regression tree. Node 0 is the root. A value below the split goes left, any other value
    /// right, and a missing (NaN) value goes to the node's default child.
    /// </summary>
    internal class RegTree
    {
        private struct Node
        {
            public int Left;
            public int Right;
            public int SplitIndex;
            public bool DefaultLeft;
            /// <summary>
            /// The split condition for an inner node, the leaf value for a leaf.
            /// </summary>
            public float Value;

            public bool IsLeaf => Left == -1;
        }

        private readonly Node[] _nodes;

        /// <summary>
        /// Layout: TreeParam (148 bytes), then 20 bytes per node (parent, left, right, split index
        /// with the default-left flag in bit 31, split condition or leaf value), then 16 bytes of
        /// statistics per node, which prediction does not need.
        /// </summary>
        public RegTree(ModelReader reader)
        {
            reader.ReadInt(); // num_roots
            int numNodes = reader.ReadInt();
            reader.ReadInt(); // num_deleted
            reader.ReadInt(); // max_depth
            reader.ReadInt(); // num_feature
            int sizeLeafVector = reader.ReadInt();
            reader.ReadIntArray(31); // reserved

            if (numNodes < 1)
                throw new InvalidDataException($"Bad tree: {numNodes} nodes");
            if (sizeLeafVector != 0)
                throw new NotSupportedException("Trees with leaf vectors are not supported");

            _nodes = new Node[numNodes];
            for (int i = 0; i < numNodes; i++)
            {
                reader.ReadInt(); // parent, with the is-left-child flag in bit 31
                var node = new Node();
                node.Left = reader.ReadInt();
                node.Right = reader.ReadInt();
                uint sindex = (uint)reader.ReadInt();
                node.SplitIndex = (int)(sindex & 0x7FFFFFFFu);
                node.DefaultLeft = (sindex >> 31) != 0;
                node.Value = reader.ReadFloat();
                _nodes[i] = node;
            }

            // loss_chg, sum_hess, base_weight (float) and leaf_child_cnt (int) per node.
            reader.Skip(16L * numNodes);

            CheckShape();
        }

        /// <summary>
        /// Every child must be a node of this tree and be reached only once from the root, so a
        /// damaged file cannot send prediction out of range or round in a loop.
        /// </summary>
        private void CheckShape()
        {
            var seen = new bool[_nodes.Length];
            var pending = new Stack<int>();
            pending.Push(0);
            while (pending.Count > 0)
            {
                int nid = pending.Pop();
                if (nid < 0 || nid >= _nodes.Length || seen[nid])
                    throw new InvalidDataException($"Bad tree: node {nid} is out of range or reached twice");
                seen[nid] = true;
                if (!_nodes[nid].IsLeaf)
                {
                    pending.Push(_nodes[nid].Left);
                    pending.Push(_nodes[nid].Right);
                }
            }
        }

        public double GetLeafValue(FloatVector feat)
        {
            int nid = 0;
            while (!_nodes[nid].IsLeaf)
            {
                Node node = _nodes[nid];
                double value = feat.FValue(node.SplitIndex);
                if (double.IsNaN(value))
                    nid = node.DefaultLeft ? node.Left : node.Right;
                else
                    nid = (value < node.Value) ? node.Left : node.Right;
            }
            return _nodes[nid].Value;
        }
    }
}
