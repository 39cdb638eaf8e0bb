using System.Collections.Generic;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Framework.DefUse
{
    /// <summary>
    /// Reaching definitions over the blocks of a <see cref="DefUseRoutineContext"/>: one bit per
    /// definition, joined by union. A block passes on what reaches it, less the earlier definitions
    /// of each variable it surely defines, plus its own definitions.
    /// </summary>
    internal sealed class DefUseAnalysis : BitVectorAnalysis<BasicBlock>
    {
        private readonly DefUseRoutineContext ctx;
        private readonly Dictionary<BasicBlock, List<int>> blockDefinitions;
        private readonly int parametersCount;

        /// <param name="blockDefinitions">Per block, the positions of its definitions in the order in which they run.</param>
        /// <param name="parametersCount">The parameters' definitions are the first ones.</param>
        public DefUseAnalysis(DefUseRoutineContext ctx, Dictionary<BasicBlock, List<int>> blockDefinitions, int parametersCount)
            : base(ctx.Definitions.Count, MeetOperationType.Union)
        {
            this.ctx = ctx;
            this.blockDefinitions = blockDefinitions;
            this.parametersCount = parametersCount;
        }

        /// <summary>
        /// The definitions that reach the block are kept in its def-use bit vector. The parameters'
        /// definitions are added at the start block here rather than as the start node's initial
        /// flow, which the worklist drops when the start block has predecessors (a leading do-while).
        /// </summary>
        public override void FlowThrough(BitVector dataFlow, BasicBlock node)
        {
            if (node == ctx.FlowGraph.Start)
            {
                for (int i = 0; i < parametersCount; i++)
                    dataFlow[i] = true;
            }

            var entry = node.GetDefUseBitVector();
            if (entry == null)
            {
                entry = GetEmptyDataFlow();
                node.SetDefUseBitVector(entry);
            }
            dataFlow.CopyTo(entry);

            foreach (int d in blockDefinitions[node])
            {
                var definition = ctx.Definitions[d];
                if (!definition.IsConditional)
                {
                    foreach (int other in ctx.VarDefinitions[definition.VarIndex])
                        dataFlow[other] = false;
                }
                dataFlow[d] = true;
            }
        }
    }
}
