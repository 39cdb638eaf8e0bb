/*
 * Computes immediate dominators by sweeping the nodes in index order until no entry changes, then
 * derives dominance frontiers from the finished tree. The builder and DomTree share one int array
 * in which each slot holds the index of a node's immediate dominator, or -1 while none is known.
 * Intersect decides which node to lift by comparing indices, so the start node must be at index 0
 * and every dominator must sit at a lower index than the nodes it dominates.
 * ReversePostOrder.Reorder numbers reachable nodes that way.
 */
using System.Collections.Generic;
using System.Linq;

using PHP.Core.AST;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core;

namespace PHP.ControlFlow.Framework
{
    public static class DomTreeBuilder
    {
        /// <summary>
        /// Builds a dominator tree for given graph according to Keith D. Cooper,
        /// Timothy J. Harvey and Ken Kennedy "A Simple, Fast Dominance Algorithm"
        /// </summary>
        /// <typeparam name="T">Type of graph nodes.</typeparam>
        /// <param name="graph">A graph for which dominator tree is to be built.</param>
        /// <returns>A dominator tree for given graph.</returns>
        public static IDomTree<T> Build<T>(IGraph<T> graph) where T : class, IGraphNode<T>
        {
            DomTree<T> domTree = new DomTree<T>(graph);

            // The start node is its own immediate dominator. This self-reference is where
            // Intersect's walks stop, and it marks the start as processed for its successors.
            domTree.SetImmediateDominator(graph.StartNode.Index, graph.StartNode.Index);
            bool changed = true;
            while (changed)
            {
                changed = false;
                // Index 0 is skipped because it is taken to be the start node. Each pass covers
                // all other nodes and repeats until nothing changes.
                for (int i = 1; i < graph.Nodes.Count; i++)
                {
                    var regularNode = graph.Nodes[i];
                    if (regularNode.Previous.Count() > 0)
                    {
                        int newIdom = -1;
                        foreach (var previous in regularNode.Previous)
                        {
                            int predIdom = domTree.GetImmediateDominatorIndex(previous.Source.Index);
                            // A predecessor still at -1 has not been reached yet, or never will be
                            // if it is unreachable, so it adds no constraint.
                            if (predIdom != -1)
                            {
                                if (newIdom == -1)
                                {
                                    // The first processed predecessor seeds the candidate, and
                                    // each further one is intersected with it.
                                    newIdom = previous.Source.Index;
                                }
                                else
                                {
                                    newIdom = domTree.Intersect(previous.Source.Index, newIdom);
                                }
                            }
                        }

                        // If no predecessor has been processed yet, newIdom stays -1, which equals
                        // the initial value and so does not count as a change.
                        if (domTree.GetImmediateDominatorIndex(regularNode.Index) != newIdom)
                        {
                            domTree.SetImmediateDominator(regularNode.Index, newIdom);
                            changed = true;
                        }
                    }
                }
            }

            return domTree;
        }

        private class DomTree<TNode> : IDomTree<TNode> where TNode : class, IGraphNode<TNode>
        {
            private int[] tree;
            private IGraph<TNode> graph;

            public DomTree(IGraph<TNode> graph)
            {
                this.graph = graph;
                tree = new int[graph.Nodes.Count];
                for (int i = 0; i < tree.Length; i++)
                {
                    tree[i] = -1;
                }
            }

            /// <summary>
            /// Returns null for a node with no known dominator, and returns the start node itself
            /// for the start node.
            /// </summary>
            public TNode GetIntermediateDominator(TNode block)
            {
                if (tree[block.Index] == -1)
                {
                    return null;
                }
                else
                {
                    return graph.Nodes[tree[block.Index]];
                }
            }

            public int GetImmediateDominatorIndex(int nodeIdx)
            {
                return tree[nodeIdx];
            }

            public void SetImmediateDominator(int nodeIdx, int dominatorIdx)
            {
                tree[nodeIdx] = dominatorIdx;
            }

            /// <summary>
            /// Walks both fingers up the tree, always lifting the one with the higher index, until
            /// they meet. Example: with tree[5]=2, tree[3]=1 and tree[2]=1, Intersect(3, 5) lifts 5
            /// to 2, then 3 to 1, then 2 to 1, and returns 1.
            /// </summary>
            public int Intersect(int node1Idx, int node2Idx)
            {
                while (node1Idx != node2Idx)
                {
                    while (node1Idx > node2Idx)
                    {
                        node1Idx = tree[node1Idx];
                    }
                    while (node2Idx > node1Idx)
                    {
                        node2Idx = tree[node2Idx];
                    }
                }

                return node1Idx;
            }

            public IDomFrontiers<TNode> BuildDomFrontiers()
            {
                // One list is added per node, so every index has a frontier list even if it stays
                // empty.
                DomFrontiers frontiers = new DomFrontiers()
                {
                    Graph = graph,
                    Data = new List<List<int>>(graph.Nodes.Count)
                };

                for (int i = 0; i < graph.Nodes.Count; i++)
                {
                    frontiers.Data.Add(new List<int>());
                }

                foreach (var node in graph.Nodes)
                {
                    // Take the node that have 2 or more predecessors, 
                    // so our algorithm deals only with join points.
                    // (they are dom. frontiers by definition).
                    if (node.Previous.Count() > 1)
                    {
                        // For each predecessor of the node...
                        foreach (var predecessor in node.Previous)
                        {
                            // An unreachable predecessor has no dominator to walk up to.
                            if (tree[predecessor.Source.Index] == -1) continue;
                            // ... go up the dominator tree while node is not strictly dominates current, and mark
                            // that node as current's dom. frontier.
                            for (var current = predecessor.Source.Index; current != tree[node.Index]; current = tree[current])
                            {
                                // Each node on the walk gets the join node in its frontier, from
                                // the predecessor up to but not including the join node's
                                // immediate dominator. Example: join node 4 with tree[4]=1,
                                // reached from predecessor 3 with tree[3]=2 and tree[2]=1, is
                                // added to the frontiers of 3 and 2.
                                frontiers.Data[current].Add(node.Index);
                            }
                        }
                    }
                }

                return frontiers;
            }

            private class DomFrontiers : IDomFrontiers<TNode>
            {
                public IGraph<TNode> Graph { get; set; }
                public IList<List<int>> Data { get; set; }

                /// <summary>
                /// Indices are mapped back to nodes lazily, each time the sequence is enumerated.
                /// </summary>
                public IEnumerable<TNode> GetDomFrontiers(TNode node)
                {
                    foreach (var idx in Data[node.Index])
                    {
                        yield return Graph.Nodes[idx];
                    }
                }
            }
        }
    }
}
