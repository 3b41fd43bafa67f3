// Stand-in for the game (RoR2.Navigation), written from this plugin's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags : byte
    {
        None = 0,
        TeleporterOK = 2,
        NoCharacterSpawn = 4,
    }

    public class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType
        {
            Ground,
            Air,
            Rail,
        }
    }

    // Holds its nodes (position and flags) and answers the plugin's queries over them; hulls are not simulated.
    public class NodeGraph : ScriptableObject
    {
        public Node[] nodes = new Node[0];

        public struct Node
        {
            public Vector3 position;
            public NodeFlags flags;
            public int[] links;
        }

        public struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
            public bool Equals(NodeIndex other) => nodeIndex == other.nodeIndex;
            public override bool Equals(object obj) => obj is NodeIndex other && Equals(other);
            public override int GetHashCode() => nodeIndex;
        }

        private bool Valid(NodeIndex index) => nodes != null && index.nodeIndex >= 0 && index.nodeIndex < nodes.Length;

        private static bool FlagsMatch(NodeFlags flags, NodeFlags required, NodeFlags forbidden) => (flags & required) == required && (flags & forbidden) == 0;

        /// <summary>
        /// hullMask is ignored in this stub, so nodes are filtered by flags alone; the game also
        /// leaves out nodes that the hull cannot use.
        /// </summary>
        public List<NodeIndex> GetActiveNodesForHullMaskWithFlagConditions(HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags)
        {
            List<NodeIndex> result = new List<NodeIndex>();
            for (int i = 0; i < nodes.Length; i++)
                if (FlagsMatch(nodes[i].flags, requiredFlags, forbiddenFlags)) result.Add(new NodeIndex(i));
            return result;
        }

        /// <summary>
        /// hullMask and preventOverhead are ignored here, so only distance and flags count; the
        /// game also filters the nodes by hull.
        /// </summary>
        public List<NodeIndex> FindNodesInRangeWithFlagConditions(Vector3 position, float minRange, float maxRange, HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead)
        {
            List<NodeIndex> result = new List<NodeIndex>();
            for (int i = 0; i < nodes.Length; i++)
            {
                float distance = Vector3.Distance(nodes[i].position, position);
                if (distance >= minRange && distance <= maxRange && FlagsMatch(nodes[i].flags, requiredFlags, forbiddenFlags)) result.Add(new NodeIndex(i));
            }
            return result;
        }

        /// <summary>
        /// hullClassification is ignored here, so any node within maxDistance can win; the game
        /// only considers nodes that the hull can use.
        /// </summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            NodeIndex best = NodeIndex.invalid;
            float bestDistance = maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                float distance = Vector3.Distance(nodes[i].position, position);
                if (distance <= bestDistance) { bestDistance = distance; best = new NodeIndex(i); }
            }
            return best;
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            position = Valid(nodeIndex) ? nodes[nodeIndex.nodeIndex].position : Vector3.zero;
            return Valid(nodeIndex);
        }

        public bool GetNodeFlags(NodeIndex nodeIndex, out NodeFlags flags)
        {
            flags = Valid(nodeIndex) ? nodes[nodeIndex.nodeIndex].flags : NodeFlags.None;
            return Valid(nodeIndex);
        }

        internal IEnumerable<NodeIndex> GetLinkedNodes(NodeIndex nodeIndex)
        {
            if (!Valid(nodeIndex) || nodes[nodeIndex.nodeIndex].links == null) yield break;
            foreach (int link in nodes[nodeIndex.nodeIndex].links) yield return new NodeIndex(link);
        }
    }

    // Walks the graph breadth-first over the nodes' links, one ring per step.
    public class NodeGraphSpider
    {
        private readonly NodeGraph nodeGraph;
        private readonly HashSet<NodeGraph.NodeIndex> visited = new HashSet<NodeGraph.NodeIndex>();
        private List<StepInfo> uncheckedSteps = new List<StepInfo>();
        public List<StepInfo> collectedSteps = new List<StepInfo>();
        /// <summary>
        /// The hull mask is dropped here, so the spider follows every link; the game follows only
        /// links that the hull can pass.
        /// </summary>
        public NodeGraphSpider(NodeGraph nodeGraph, HullMask hullMask) { this.nodeGraph = nodeGraph; }

        public class StepInfo
        {
            public NodeGraph.NodeIndex node;
        }

        public bool AddNodeForNextStep(NodeGraph.NodeIndex nodeIndex)
        {
            if (nodeIndex == NodeGraph.NodeIndex.invalid || !visited.Add(nodeIndex)) return false;
            uncheckedSteps.Add(new StepInfo { node = nodeIndex });
            return true;
        }

        public bool PerformStep()
        {
            List<StepInfo> current = uncheckedSteps;
            uncheckedSteps = new List<StepInfo>();
            foreach (StepInfo step in current)
            {
                collectedSteps.Add(step);
                if (!nodeGraph) continue;
                foreach (NodeGraph.NodeIndex next in nodeGraph.GetLinkedNodes(step.node))
                    if (visited.Add(next)) uncheckedSteps.Add(new StepInfo { node = next });
            }
            return current.Count > 0;
        }
    }
}
