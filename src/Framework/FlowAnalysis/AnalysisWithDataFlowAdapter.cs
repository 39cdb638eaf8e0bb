namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// <see cref="AnalysisBase{TNode,TDataFlow,TEdge}"/> that uses <see cref="DataFlowOperationsAdapter{TData}"/> for performing operations on <typeparamref name="TDataFlow"/> data of analysis. 
    /// </summary>
    public abstract class AnalysisWithDataFlowAdapter<TNode, TDataFlow, TEdge>
        : AnalysisBase<TNode, TDataFlow, TEdge>
        where TDataFlow : class, IDataFlow<TDataFlow>
    {
        /// <summary>
        /// A single adapter is created per analysis instance and returned on every call.
        /// </summary>
        public override IDataFlowOperations<TDataFlow> DataFlowOperations
        {
            get { return operations; }
        }
        private DataFlowOperationsAdapter<TDataFlow> operations = new DataFlowOperationsAdapter<TDataFlow>();
  }

/// <summary>
    /// <see cref="AnalysisWithDataFlowAdapter{TNode,TDataFlow,TEdge}"/> that has no edge.
    /// </summary>
    public abstract class AnalysisWithDataFlowAdapter<TNode, TDataFlow>
        : AnalysisWithDataFlowAdapter<TNode, TDataFlow, object>
        where TDataFlow : class, IDataFlow<TDataFlow>
    {
        /// <summary>
        /// With no edge type, branching is never supported.
        /// </summary>
        public override bool BranchThrough(TDataFlow dataFlow, object edge)
        {
            throw new System.NotImplementedException("This analysis does not support branching analysis.");
        }
    }
}
