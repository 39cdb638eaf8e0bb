using PHP.Core.AST;
using System;
using System.Collections.Generic;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Block analysis node input and output. Contains information on jump statements and input and output data flows.
    /// </summary>
    /// <typeparam name="TDataFlow">Basic block data flow.</typeparam>
    internal class BlockStructure<TDataFlow>
    {
        private Dictionary<LangElement, TDataFlow> sourceDataFlows;
        private Dictionary<LangElement, TDataFlow> sinkDataFlows;
        /// <summary>
        /// Used to drop source flows that equal the block's initial flow.
        /// </summary>
        private TDataFlow originalSourceFlow;

        public BlockStructure(TDataFlow originalSourceFlow)
        {
            this.originalSourceFlow = originalSourceFlow;
        }

        /// <summary>
        /// Source data flows (backward and forward analysis).
        /// </summary>
        public IEnumerable<TDataFlow> SourceDataFlows { get { return sourceDataFlows.Values; } }

        /// <summary>
        /// Sink data flows (backward and forward analysis).
        /// </summary>
        public IEnumerable<TDataFlow> SinkDataFlows { get { return sinkDataFlows.Values; } }

        /// <summary>
        /// True when source data flows were assigned.
        /// </summary>
        public bool HasSourceDataFlows { get { return sourceDataFlows != null && sourceDataFlows.Count > 0; } }

        /// <summary>
        /// True when sink data flows were assigned.
        /// </summary>
        public bool HasSinkDataFlows { get { return sinkDataFlows != null && sinkDataFlows.Count > 0; } }

        /// <summary>
        /// Adds sink data flow (node analysis result).
        /// </summary>
        /// <param name="jump">Condition that needs to be satisfied..</param>
        /// <param name="dataFlow">Resulting flow when the conditions are satisfied.</param>
        public void AddSinkDataFlow(LangElement jump, TDataFlow dataFlow)
        {
            // The dictionary is created on first use. Before that, SourceDataFlows and
            // SinkDataFlows cannot be enumerated, so check the Has properties first.
            if (sinkDataFlows == null) sinkDataFlows = new Dictionary<LangElement, TDataFlow>();
            // One flow per jump element. Adding the same jump again replaces the earlier flow.
            sinkDataFlows[jump] = dataFlow;
        }

        /// <summary>
        /// Adds source data flow (forward analysis).
        /// </summary>
        public void AddSourceDataFlow(LangElement jump, TDataFlow dataFlow)
        {
            // Flows equal to the original source, as judged by Equals on TDataFlow, are not
            // stored, so HasSourceDataFlows stays false when nothing changed.
            if (originalSourceFlow.Equals(dataFlow))
                return;

            if (sourceDataFlows == null) sourceDataFlows = new Dictionary<LangElement, TDataFlow>();
            sourceDataFlows[jump] = dataFlow;
        }
    }
}
