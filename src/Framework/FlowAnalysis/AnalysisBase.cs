using System;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Base class for analyzes. Provides default implementation for <see cref="IBranchedAnalysis{TNode,TDataFlow,TEdge}"/>.
    /// </summary>
    /// <typeparam name="TNode">Graph node type.</typeparam>
    /// <typeparam name="TDataFlow">Data flow info type.</typeparam>
    /// <typeparam name="TEdge">Edge type.</typeparam>
    public abstract class AnalysisBase<TNode, TDataFlow, TEdge> :
        IBranchedAnalysis<TNode, TDataFlow, TEdge>
    {
        /// <summary>
        /// Implementation of TDataFlow operations.
        /// </summary>
        public abstract IDataFlowOperations<TDataFlow> DataFlowOperations { get; }

        public abstract void FlowThrough(TDataFlow dataFlow, TNode node);

        public virtual void Init()
        {
            // does nothing by default
        }

        public abstract TDataFlow GetEmptyDataFlow();

        /// <summary>
        /// By default the start node begins from the empty flow; analyses override this to seed
        /// entry facts.
        /// </summary>
        public virtual TDataFlow GetStartNodeInitialFlow()
        {
            return GetEmptyDataFlow();
        }

        /// <summary>
        /// Both branching members throw by default, so an analysis used with branching must
        /// override both.
        /// </summary>
        public virtual bool BranchThrough(TDataFlow dataFlow, TEdge edge)
        {
            throw new NotImplementedException("This analysis does not support branching analysis.");
        }

        public virtual bool CanBranchThrough(TEdge edge)
        {
            throw new NotImplementedException("This analysis does not support branching analysis.");
        }
    }
}
