/*
 * Stores def-use results in each block's property bag under private key objects, so only this
 * class can reach those entries. One entry holds a ushort per variable index, which the routine
 * context turns into definitions. The other holds the bit vector of definitions reaching the
 * block, which DefUseAnalysis.FlowThrough creates on first visit and refills on later ones.
 */
using System.Collections;
using System.Collections.Generic;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.DefUse
{
    public static class DefUseBasicBlockExtensions
    {
        private static readonly object DefsDataFlowKey = new object();

        public static IEnumerable<Definition> GetDefinitionsAtTheBeginningOf(this BasicBlock block, int varIdx, DefUseRoutineContext ctx)
        {
            // SetDefinitionsAtTheBeginningOf must have run for the block first; varIdx indexes the
            // stored array.
            var defsIdxs = ((ushort[])block.Properties.GetProperty(DefsDataFlowKey));
            return ctx.GetDefinitions(defsIdxs[varIdx]);
        }

        internal static void SetDefinitionsAtTheBeginningOf(this BasicBlock block, ushort[] defsIdxs)
        {
            block.Properties.SetProperty(DefsDataFlowKey, defsIdxs);
        }

        private static readonly object DefUseBitVectorKey = new object();

        internal static BitVector GetDefUseBitVector(this BasicBlock block)
        {
            return (BitVector) block.Properties.GetProperty(DefUseBitVectorKey);
        }

        internal static void SetDefUseBitVector(this BasicBlock block, BitVector value)
        {
            block.Properties.SetProperty(DefUseBitVectorKey, value);
        }
    }
}
