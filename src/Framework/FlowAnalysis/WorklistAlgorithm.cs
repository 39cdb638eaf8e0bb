/*
 * Runs a forward data flow analysis over a graph with a queue-based worklist until node flows stop
 * changing. Run orders the nodes, clears their flows, lets the subclass set the initial flows and
 * then queues every node once. VisitNode merges the predecessor flows into one shared scratch
 * flow, passes it through the analysis, and queues successors whose input may have changed. The
 * Visited flag marks nodes already waiting in the queue, so a node is never queued twice at the
 * same time. SimpleBranchedWorklist filters each incoming edge through the analysis, so a branch
 * can narrow the flow along it or cut it off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Holds the flow operations and the provider, and drives the loop in Run; subclasses decide
    /// how flows are initialised and how one node is visited.
    /// </summary>
    public abstract class WorklistAlgorithmBase<TNode, TDataFlow>
        where TNode : IGraphNode<TNode>
    {
        protected static Logger trace = new Logger("Worklist");
        protected IDataFlowOperations<TDataFlow> DataFlowOperations { get; private set; }
        protected IDataFlowProvider<TDataFlow> DataFlowProvider { get; private set; }

        public WorklistAlgorithmBase(IDataFlowProvider<TDataFlow> dataFlowProvider,
            IDataFlowOperations<TDataFlow> dataFlowOperations)
        {
            DataFlowOperations = dataFlowOperations;
            DataFlowProvider = dataFlowProvider;
        }

        /// <summary>
        /// The queue is built from graph.Nodes after OrderNodes, so the first round visits nodes in
        /// that order; the loop ends only when no visit queues a successor.
        /// </summary>
        public void Run(IGraph<TNode> graph)
        {
            MeasureTime.StartStopwatch("Worklist");
            graph.OrderNodes();

            foreach (var node in graph.Nodes)
                node.DataFlow = null;

            InitDataFlows(graph);

            trace.WriteLine();
            trace.WriteLine();
            trace.WriteLine("Starting Worklist algorithm");

            {
                var worklist = new Queue<TNode>(graph.Nodes);
                while (worklist.Any())
                {
                    var current = worklist.Dequeue();
                    // Clearing Visited before the visit lets a successor that loops back, or the
                    // node itself, queue this node again.
                    current.Visited = false;

                    trace.WriteLine("\n-----------\nVisiting node {0}.", current.Index);

                    trace.Indent();
                    VisitNode(worklist, current);
                    trace.Unindent();
                }
                MeasureTime.StopStopwatch("Worklist");
            }
        }

        public abstract void CleanDataFlows(IGraph<TNode> graph);
        protected abstract void InitDataFlows(IGraph<TNode> graph);
        protected abstract void VisitNode(Queue<TNode> worklist, TNode current);

        #region Debug Utilities

        [Conditional("TRACE")]
        private void TraceNodes(IGraph<TNode> graph)
        {
            trace.WriteLine("Nodes:");
            foreach (var node in graph.Nodes)
                trace.WriteLine(node.ToString());
        }
        #endregion
    }

    public class WorklistAlgorithm<TNode, TDataFlow> : WorklistAlgorithmBase<TNode, TDataFlow>
        where TNode : IGraphNode<TNode>
        where TDataFlow : class
    {
        /// <summary>
        /// One scratch flow reused by every visit; each result is copied out of it into the node's
        /// own flow.
        /// </summary>
        TDataFlow dataFlow;
        IAnalysis<TNode, TDataFlow> analysis;
        /// <summary>
        /// The start node and a copy of its initial flow, which a loop back to the start must not
        /// lose.
        /// </summary>
        TNode startNode;
        TDataFlow startFlow;

        public WorklistAlgorithm(IAnalysis<TNode, TDataFlow> analysis)
            : base(analysis, analysis.DataFlowOperations)
        {
            this.analysis = analysis;
            dataFlow = analysis.GetEmptyDataFlow();
        }

        /// <summary>
        /// Every node is marked Visited because Run queues all of them anyway, which keeps
        /// EnqueueChildren from adding duplicates; only the start node gets an initial flow, and a
        /// second initial flow is kept in startFlow.
        /// </summary>
        protected sealed override void InitDataFlows(IGraph<TNode> graph)
        {
            var nodes = graph.Nodes;

            for (int i = 0; i < nodes.Count; i++)
            {
                nodes[i].DataFlow = null;
                nodes[i].Visited = true;
            }

            graph.StartNode.DataFlow = DataFlowProvider.GetStartNodeInitialFlow();
            graph.StartNode.Visited = true;
            startNode = graph.StartNode;
            startFlow = DataFlowProvider.GetStartNodeInitialFlow();
        }

        public sealed override void CleanDataFlows(IGraph<TNode> graph)
        {
            foreach (var node in graph.Nodes)
                node.DataFlow = null;
        }

        /// <summary>
        /// A node with predecessors takes their merged flow; one without uses its own stored flow,
        /// or an empty flow if it has none. If no predecessor has a flow yet, the node gets an
        /// empty flow and its successors are queued without running FlowThrough. Otherwise the
        /// result is compared with the stored flow and then copied into it.
        /// </summary>
        protected sealed override void VisitNode(Queue<TNode> worklist, TNode current)
        {
            trace.WriteLine();
            trace.WriteLine("Merging dataflows: ");
            trace.Indent();

            bool hasDataFlow;
            // Merge dataflows from previous
            if (current.Previous.Any())
            {
                hasDataFlow = MergeDataFlows(current.Previous);
                // A start node that a loop leads back to (a do-while at the very start) also
                // takes its initial flow.
                if (ReferenceEquals(current, startNode))
                {
                    // If no predecessor has a flow yet, startFlow is copied alone; otherwise the
                    // flow coming back over the loop edge is merged with it.
                    if (hasDataFlow) DataFlowOperations.Merge(dataFlow, startFlow);
                    else DataFlowOperations.Copy(dataFlow, startFlow);
                    hasDataFlow = true;
                }
                if (!hasDataFlow)
                {
                    // Successors are still queued so they get visited; the empty flow stored below
                    // means the next visit of this node compares against a real flow.
                    EnqueueChildren(worklist, current);

                    current.DataFlow = DataFlowProvider.GetEmptyDataFlow();
                    return;
                }
            }
            else if (current.DataFlow != null)
            {
                trace.WriteLine("No previous using current.DataFlow: {0}", current.DataFlow);
                DataFlowOperations.Copy(dataFlow, (TDataFlow)current.DataFlow);
            }
            else
            {
                trace.WriteLine("No previous using empty data flow");
                DataFlowOperations.Copy(dataFlow, DataFlowProvider.GetEmptyDataFlow());
            }

            trace.Unindent();
            trace.WriteLine("DataFlow before FlowThrough {0}", dataFlow);

            analysis.FlowThrough(dataFlow, current);
            trace.WriteLine("DataFlow after FlowThrough {0}", dataFlow);

            // Check not visited
            bool isNull = current.DataFlow == null;
            // A node with no stored flow counts as changed, so the first computed result always
            // queues its successors.
            if (isNull || DataFlowOperations.AreEqual(dataFlow, (TDataFlow)current.DataFlow) == false)
            {
                trace.WriteLine("DataFlow has changed");
                EnqueueChildren(worklist, current);
            }

            if (isNull)
                current.DataFlow = DataFlowProvider.GetEmptyDataFlow();
            DataFlowOperations.Copy((TDataFlow)current.DataFlow, dataFlow);
        }

        /// <summary>
        /// Skips successors already waiting in the queue; their Visited flag is cleared again when
        /// they are dequeued.
        /// </summary>
        private static void EnqueueChildren(Queue<TNode> worklist, TNode current)
        {
            foreach (var succ in current.Next)
            {
                var target = succ.Target;
                if (target.Visited == false)
                {
                    trace.WriteLine("Node {0} is being added to the worklist", target);
                    target.Visited = true;
                    worklist.Enqueue(target);
                }
            }
        }

        /// <summary>
        /// Returns the flow to merge along an edge; null means the edge contributes nothing.
        /// </summary>
        protected virtual TDataFlow PreprocessDataFlow(IEdge<TNode> edge)
        {
            return (TDataFlow)edge.Source.DataFlow;
        }

        /// <summary>
        /// The first usable predecessor flow is copied into the scratch flow and the rest are
        /// merged into it, so no contents from an earlier visit leak in. Returns false when no
        /// predecessor has a usable flow.
        /// </summary>
        private bool MergeDataFlows(IEnumerable<IEdge<TNode>> edges)
        {
            var enumerator = edges.GetEnumerator();
            bool hasDataFlow = false;

            while (enumerator.MoveNext())
            {
                var source = enumerator.Current.Source;
                if (source.DataFlow != null)
                {
                    var sourceDataFlow = PreprocessDataFlow(enumerator.Current);
                    if (sourceDataFlow != null)
                    {
                        DataFlowOperations.Copy(dataFlow, sourceDataFlow);
                        hasDataFlow = true;
                        break;
                    }
                }
            }

            if (!hasDataFlow)
                return false;
            
            while(enumerator.MoveNext())
            {
                if (enumerator.Current.Source.DataFlow != null)
                {
                    var sourceDataFlow = PreprocessDataFlow(enumerator.Current);
                    if (sourceDataFlow != null)
                    {
                        DataFlowOperations.Merge(dataFlow, sourceDataFlow);
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Lets a branched analysis decide per edge whether and how the flow passes, for example
    /// narrowing it after a condition; BranchThrough returning false marks the edge as not taken.
    /// </summary>
    public class SimpleBranchedWorklist<TNode, TDataFlow, TEdge> : WorklistAlgorithm<TNode, TDataFlow>
        where TNode : IGraphNode<TNode>
        where TDataFlow : class
        where TEdge : IEdge<TNode>
    {
        IBranchedAnalysis<TNode, TDataFlow, TEdge> analysis;
        TDataFlow tmpDataFlow;

        public SimpleBranchedWorklist(IBranchedAnalysis<TNode, TDataFlow, TEdge> analysis)
            : base(analysis)
        {
            this.analysis = analysis;
            tmpDataFlow = analysis.GetEmptyDataFlow();
        }

        /// <summary>
        /// A branchable edge works on a copy in tmpDataFlow so the source node's stored flow stays
        /// unchanged; that buffer is overwritten on the next call, which is fine because
        /// MergeDataFlows copies or merges it at once.
        /// </summary>
        protected override TDataFlow PreprocessDataFlow(IEdge<TNode> edge)
        {
            if (!analysis.CanBranchThrough((TEdge)edge))
                return (TDataFlow)edge.Source.DataFlow;

            analysis.DataFlowOperations.Copy(tmpDataFlow, edge.Source.DataFlow);
            if (!analysis.BranchThrough(tmpDataFlow, (TEdge)edge))
                return null;

            return tmpDataFlow;
        }
    }
}
