using System;
using System.Linq;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.Phil;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Basic interface defining an analysis that is not connected to the graph.
    /// </summary>
    public interface IGraphLessAnalysis<TDataFlow>
    {
        #region Implementation of Analysis

        /// <remarks>
        /// During the analysis, the result of the intermediate analysis is kept in this dataflow.
        /// Also the IGraphLessAnalysis instance can perform updates to the dataflow and the replacing it with new dataflows,
        /// which can lead to continuous update of the dataflow several times during the analysis.
        /// Therefore, the analysis clients should always work with the dataflow, which is returned by the Analysis after the analysis was completed,
        /// i.e. the last dataflow the analysis had an instance of.
        /// </remarks>
        TDataFlow CurrentDataFlow { get; set; }

        /// <summary>
        /// The visitor, which is used by this analysis, may be null.
        /// </summary>
        PhilVisitor Visitor { get; }
        #endregion Implementation of Analysis
    }

    /// <summary>
    /// Data flow used by analyses that are not connected to the graph.
    /// </summary>
    public interface IGraphLessDataFlow<T> where T : IGraphLessDataFlow<T>, IDisposable
    {
        /// <summary>
        /// Creates a copy of this data flow.
        /// </summary>
        T CreateCopy();

        /// <summary>
        /// Resets the change flag.
        /// </summary>
        void ResetHasChanges();

        /// <summary>
        /// Merges changes from the input data flow into this data flow.
        /// </summary>
        void MergeChangesFrom(T input);

        /// <summary>
        /// Gets whether this data flow has changes.
        /// </summary>
        bool HasChanges { get; }
    }

    /// <summary>
    /// Interface for sequentual analysis over a control flow graph.
    /// </summary>
    /// <typeparam name="TNode">Type of nodes in the control flow graph that is the graph part.</typeparam>
    /// <typeparam name="TDataFlow">Type of data that flows through the graph in nodes during analysis.</typeparam>
    public interface IAnalysis<TNode, TDataFlow> : IDataFlowProvider<TDataFlow>
    {
        /// <summary>
        /// Initialisation of the analysis.
        /// </summary>
        void Init();

        /// <summary>
        /// Gets <see cref="IDataFlowOperations{TDataFlow}"/> used for operations on the data flow.
        /// </summary>
        IDataFlowOperations<TDataFlow> DataFlowOperations { get; }

        /// <summary>
        /// Analyzes the data flow by a given node.
        /// </summary>
        void FlowThrough(TDataFlow dataFlow, TNode node);
    }

    /// <summary>
    /// Analysis running over basic blocks statement by statement.
    /// </summary>
    public interface IBasicBlockAnalysis<TDataFlow> : IAnalysis<BasicBlock, TDataFlow>
    {
        /// <summary>
        /// Starts analyzing the basic block with the given data flow.
        /// </summary>
        void StartAnalyzing(TDataFlow dataFlow, BasicBlock basicBlock);

        /// <summary>
        /// Analyzes a single statement of the current basic block.
        /// </summary>
        void AnalyzeStatement(LangElement statement);

        /// <summary>
        /// Gets whether the basic blocks are annotated.
        /// </summary>
        bool AnnotateBasicBlocks { get; }
    }

    /// <summary>
    /// Analysis that can flow the data through graph edges.
    /// </summary>
    public interface IBranchedAnalysis<TNode, TDataFlow, TEdge> : IAnalysis<TNode, TDataFlow>
    {
        /// <summary>
        /// Flows the data through the given edge.
        /// </summary>
        bool BranchThrough(TDataFlow dataFlow, TEdge edge);

        /// <summary>
        /// Gets whether the data can flow through the given edge.
        /// </summary>
        bool CanBranchThrough(TEdge edge);
    }
}
