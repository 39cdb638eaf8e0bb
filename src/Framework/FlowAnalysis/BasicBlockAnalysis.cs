/*
 * Keeps, for each block and analysis type, the data flow that enters the block, and replays the
 * analysis over the block's statements. FlowThroughImpl records the entry value when the analysis
 * annotates blocks, then feeds every statement to the analysis. FlowThroughUntil later restarts
 * from that recorded value to get the state after a chosen statement, so it depends on an
 * annotating run having gone first.
 */
using System;

using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Closes the edge type parameter to object for analyses that carry no edge data.
    /// </summary>
    public abstract class AnalysisBase<TNode, TDataFlow> : AnalysisBase<TNode, TDataFlow, object> { }

    public static class BasicBlockAnalysisExtensions
    {
        /// <summary>
        /// The key is typeof(TAnalysis), which matches what FlowThroughImpl stores only when
        /// TAnalysis is the analysis's exact runtime type.
        /// </summary>
        public static TDataFlow GetDataFlowAtTheBeginning<TDataFlow, TAnalysis>(this BasicBlock block)
        {
            return block.GetDataFlowAtTheBeginning<TDataFlow>(typeof(TAnalysis));
        }

        public static TDataFlow GetDataFlowAtTheBeginning<TDataFlow>(this BasicBlock block, Type analysisType)
        {
            return (TDataFlow)block.Properties.GetProperty(analysisType);
        }

        internal static void SetDataFlowAtTheBeginning<TDataFlow>(this BasicBlock block, Type analysisType, TDataFlow dataFlow)
        {
            block.Properties.SetProperty(analysisType, dataFlow);
        }

        /// <summary>
        /// Does the magic for DataFlow analysis. If needed modifications created analysis can be done here.
        /// </summary>
        public static void FlowThroughImpl<T>(this IBasicBlockAnalysis<T> analysis, T dataFlow, BasicBlock block) 
            where T: class
        {
            if (analysis.AnnotateBasicBlocks)
            {
                // The slot is keyed by runtime type, so two instances of one analysis class share
                // one slot per block.
                var existingDataFlow = block.GetDataFlowAtTheBeginning<T>(analysis.GetType());
                if (existingDataFlow == null)
                {
                    existingDataFlow = analysis.GetEmptyDataFlow();
                    block.SetDataFlowAtTheBeginning(analysis.GetType(), existingDataFlow);
                }

                // Copy takes the destination first: the incoming data flow is copied into the
                // stored entry before the statements are analyzed with dataFlow.
                analysis.DataFlowOperations.Copy(existingDataFlow, dataFlow);
            }

            analysis.StartAnalyzing(dataFlow, block);

            foreach (var stmt in block.Statements)
            {
                analysis.AnalyzeStatement(stmt);
            }
        }

        public static void FlowThroughUntil<T>(this IBasicBlockAnalysis<T> analysis, BasicBlock block, int lastIndexToBeAnalyzed)
            where T : class
        {
            analysis.FlowThroughUntil(block, lastIndexToBeAnalyzed, null);
        }

        public static void AddStatementAndAnalyze<T>(this IBasicBlockAnalysis<T> analysis, BasicBlock block, int insertAfterIndex, Statement statement)
            where T : class
        {
            analysis.FlowThroughUntil(block, insertAfterIndex, statement);
        }

        private static void FlowThroughUntil<T>(this IBasicBlockAnalysis<T> analysis, BasicBlock block, int lastIndexToBeAnalyzed, Statement additionalStatementToBeAnalyzed)
            where T : class
        {
            T entryDataFlow = block.GetDataFlowAtTheBeginning<T>(analysis.GetType());

            // Works on a fresh copy, so the recorded entry stays intact for later calls.
            T tempDataFlow = analysis.GetEmptyDataFlow();
            analysis.DataFlowOperations.Copy(tempDataFlow, entryDataFlow);

            analysis.StartAnalyzing(tempDataFlow, block);

            // The bound is inclusive: lastIndexToBeAnalyzed 2 analyzes statements 0, 1 and 2.
            for (int i = 0; i <= lastIndexToBeAnalyzed; i++)
            {
                analysis.AnalyzeStatement(block.Statements[i]);
            }

            // The extra statement is analyzed after those, without being added to
            // block.Statements.
            if (additionalStatementToBeAnalyzed != null)
            {
                analysis.AnalyzeStatement(additionalStatementToBeAnalyzed);
            }

            // The resulting state is left in block.Tag, replacing whatever it held.
            block.Tag = tempDataFlow;
        }
    }

}
