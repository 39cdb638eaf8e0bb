using System.Collections.Generic;
using System.Linq;

using PHP.Core.AST;


namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Provides operations related to topological sort of graphs.
    /// </summary>
    public static class ReversePostOrder
    {
        /// <summary>
        /// Visited means pushed but not yet expanded. ToBePutInResult means the successors have
        /// been pushed, so the next time the node is on top it is emitted in post-order. Done
        /// means emitted; an older entry of the node still on the stack is only popped.
        /// </summary>
        private enum State
        {
            NotVisited,
            Visited,
            ToBePutInResult,
            Done
        };

        /// <summary>
        /// Reorders a list of graph nodes in reverse post-order. This is a general fast way to number
        /// the nodes so the start node is 0 (if no unreachable nodes exist) - this gives a huge
        /// performance boost to some widely used algorithms (intersection), and makes the code cleaner.
        /// </summary>
        /// <returns>Number of nodes that are not reachable from the start node; they are kept at the end of the list.</returns>
        public static int Reorder<T>(IGraph<T> graph) where T : IGraphNode<T>
        {
            IList<T> nodes = graph.Nodes;

            // perform partial search recursion
            Stack<T> stack = new Stack<T>();
            State[] states = new State[nodes.Count];
            List<T> result = new List<T>(nodes.Count);
            for (int i = 0; i < nodes.Count; i++)
            {
                states[i] = State.NotVisited;
            }

            stack.Push(graph.StartNode);

            while (stack.Any())
            {
                var node = stack.Peek();
                // A node reaches this branch the second time it is on top, when all its pushed
                // successors have already been popped.
                if (states[node.Index] == State.ToBePutInResult)
                {
                    result.Add(node);
                    stack.Pop();
                    states[node.Index] = State.Done;
                }
                else if (states[node.Index] == State.Done)
                {
                    stack.Pop();
                }
                else
                {
                    states[node.Index] = State.ToBePutInResult;
                    foreach (var nextNode in node.Next)
                    {
                        // A node pushed but not expanded yet is pushed again, so that it is expanded
                        // (and emitted) before the node that leads to it. Nodes being expanded
                        // (back edges) and emitted ones are not pushed.
                        if (states[nextNode.Target.Index] == State.NotVisited || states[nextNode.Target.Index] == State.Visited)
                        {
                            stack.Push(nextNode.Target);
                            states[nextNode.Target.Index] = State.Visited;
                        }
                    }
                }
            }

            // Add unreachable blocks, so we don't alter the original collection size.
            int neededUnreachableBlocksCount = nodes.Count - result.Count;
            if (neededUnreachableBlocksCount > 0)
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (states[i] == State.NotVisited)
                    {
                        // Unreachable nodes go to the front of the post-order list. After the
                        // reversal below they end up at the end, behind every reachable node.
                        result.Insert(0, nodes[i]);
                    }
                }
            }

            // Update node indices.
            for (int i = 0; i < graph.Nodes.Count; i++)
            {
                // Reversing post-order puts the start node at position 0. For example, the
                // post-order C,B,A gives the list A,B,C. This step reorders the list, and the
                // Index of each node is read as that node's position in the list.
                graph.Nodes[i] = result[graph.Nodes.Count - i - 1];
            }

            // This counts the nodes placed at the tail of the list. They are not taken out of the
            // list.
            return neededUnreachableBlocksCount;
        }
    }
}
