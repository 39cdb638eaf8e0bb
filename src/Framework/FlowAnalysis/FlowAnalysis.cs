using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Edge between nodes in a graph.
    /// </summary>
    /// <typeparam name="TNode">Type of nodes of the graph.</typeparam>
    public interface IEdge<TNode>
    {
        /// <summary>
        /// Target node of this edge, indicating the destination of the modeled data flow.
        /// </summary>
        TNode Target { get; }

        /// <summary>
        /// Source node of this edge.
        /// </summary>
        TNode Source { get; }
    }

    /// <summary>
    /// Node in the control flow graph.
    /// </summary>
    /// <typeparam name="T">Type of the graph nodes.</typeparam>
    public interface IGraphNode<T> where T : IGraphNode<T>
    {
        /// <summary>
        /// List of immediate successors of this node.
        /// </summary>
        IEnumerable<IEdge<T>> Next { get; }

        /// <summary>
        /// List of immediate predecessors of this node.
        /// </summary>
        IEnumerable<IEdge<T>> Previous { get; }

        /// <summary>
        /// Data flow of this (intermediate) statement.
        /// </summary>
        object DataFlow { get; set; }

        /// <summary>
        /// Indicates if this node has already been visited.
        /// </summary>
        bool Visited { get; set; }

        /// <summary>
        /// Indicates the index of this node in the graph it belongs to.
        /// </summary>
        int Index { get; }
    }

    /// <summary>
    /// Basic graph interface. Allows reserved storage of <see cref="IGraphNode{T}"/> instances.
    /// </summary>
    public interface IGraph<TNode> where TNode : IGraphNode<TNode>
    {
        /// <summary>
        /// Start node of the graph.
        /// </summary>
        TNode StartNode { get; }

        /// <summary>
        /// List of nodes (indexed by their index) of this graph.
        /// </summary>
        IList<TNode> Nodes { get; }

        /// <summary>
        /// Make sure the nodes have the proper indexes within the graph.
        /// </summary>
        void OrderNodes();
    }

    /// <summary>
    /// Interface that provides a default data flow - something that flows from one node to another.
    /// </summary>
    public interface IDataFlowProvider<TDataFlow>
    {
        /// <summary>
        /// Gets a data flow that indicates no information was gathered.
        /// </summary>
        TDataFlow GetEmptyDataFlow();

        /// <summary>
        /// Data flow that the analysis places at the graph start node before iterating.
        /// </summary>
        TDataFlow GetStartNodeInitialFlow();
    }

    /// <summary>
    /// Defines operations over data flow instances. Can be used to make a generic <see cref="IAnalysis{TNode,TDataFlow}"/>
    /// over any data flow. 
    /// </summary>
    public interface IDataFlowOperations
    {
        /// <summary>
        /// Merges the two data flows into one, which is put to the first instance.
        /// </summary>
        void Merge(object resultDataFlow, object dataFlow);

        /// <summary>
        /// Copies source data flow to the data flow.
        /// </summary>
        void Copy(object dest, object source);

        /// <summary>
        /// Compares two data flows.
        /// </summary>
        bool AreEqual(object dataFlow1, object dataFlow2);
    }

    /// <summary>
    /// Generic version of <see cref="IDataFlowOperations"/>.
    /// </summary>
    public interface IDataFlowOperations<TDataFlow> : IDataFlowOperations
    {
        /// <summary>
        /// Merges the two data flows into one, which is put to the first instance.
        /// </summary>
        void Merge(TDataFlow resultDataFlow, TDataFlow dataFlow);

        /// <summary>
        /// Copies source data flow to the data flow.
        /// </summary>
        void Copy(TDataFlow dest, TDataFlow source);

        /// <summary>
        /// Compares two data flows.
        /// </summary>
        bool AreEqual(TDataFlow dataFlow1, TDataFlow dataFlow2);
    }

    /// <summary>
    /// A data flow value that merges and copies in place. Equality is used to detect a fixpoint.
    /// </summary>
    public interface IDataFlow<T> : IEquatable<T> where T : class
    {
        /// <summary>
        /// Merges the given data flow into this data flow.
        /// </summary>
        void Merge(T other);

        /// <summary>
        /// Copies the content of the other data flow into this data flow.
        /// </summary>
        void Copy(T source);
    }
}
