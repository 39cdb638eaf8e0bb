using System;
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.DefUse
{
    /// <summary>
    /// Reaching definitions of a routine body. Each block of <see cref="FlowGraph"/> holds, per
    /// variable, the set of definitions that reach its start; read it with
    /// <see cref="DefUseBasicBlockExtensions.GetDefinitionsAtTheBeginningOf"/>.
    /// </summary>
    [Serializable]
    public sealed class DefUseRoutineContext
    {
        private readonly Dictionary<VariableName, int> varNameToIndex = new Dictionary<VariableName, int>();

        /// <summary>
        /// Sets of definitions that reach block starts, each stored once, by the index the blocks keep.
        /// </summary>
        private readonly List<Definition[]> definitionSets = new List<Definition[]>();

        private DefUseRoutineContext()
        {
        }

        /// <summary>
        /// The flow graph of the body, whose blocks carry the definitions that reach them.
        /// </summary>
        public ControlFlowGraph FlowGraph { get; private set; }

        /// <summary>
        /// All definitions: the parameters first, then the body's in the order of the blocks. The
        /// position of a definition is its bit in the analysis.
        /// </summary>
        internal List<Definition> Definitions { get; private set; }

        /// <summary>
        /// Per variable index, the positions of its definitions in <see cref="Definitions"/>.
        /// </summary>
        internal List<int>[] VarDefinitions { get; private set; }

        /// <summary>
        /// Same numbering as the routine context made from the same body and signature.
        /// </summary>
        public int GetVarIndex(VariableName varName)
        {
            return varNameToIndex[varName];
        }

        public IEnumerable<Definition> GetDefinitions(ushort defsIdx)
        {
            return definitionSets[defsIdx];
        }

        public static DefUseRoutineContext Create(IList<Statement> body, Signature signature)
        {
            var ctx = new DefUseRoutineContext();
            ctx.Definitions = new List<Definition>();

            // The routine context's own collector and order (parameters, static, global and local
            // variables), so a variable gets the same index in both.
            var vars = new RoutineContext.VarsAndTypesVisitor();
            vars.Reset(false);
            var names = new List<VariableName>();
            foreach (var p in signature.FormalParams)
            {
                if (vars.AllVariables.Add(p.Name)) names.Add(p.Name);
            }
            vars.VisitStatementList(body);
            foreach (var name in names.Concat(vars.StaticVars).Concat(vars.GlobalVars).Concat(vars.LocalVars))
            {
                ctx.varNameToIndex.Add(name, ctx.varNameToIndex.Count);
            }
            ctx.VarDefinitions = Enumerable.Range(0, ctx.varNameToIndex.Count).Select(i => new List<int>()).ToArray();

            // Parameters are defined at the entry, so their definitions come first.
            foreach (var p in signature.FormalParams)
            {
                ctx.AddDefinition(p, ctx.varNameToIndex[p.Name], false);
            }

            ctx.FlowGraph = ControlFlowGraph.Construct(body);
            var blockDefinitions = new Dictionary<BasicBlock, List<int>>();
            var visitor = new DefinitionsVisitor(ctx);
            foreach (var block in ctx.FlowGraph.Blocks)
            {
                visitor.Block = blockDefinitions[block] = new List<int>();
                foreach (var stmt in block.Statements)
                {
                    stmt.VisitMe(visitor);
                }
            }

            var analysis = new DefUseAnalysis(ctx, blockDefinitions, signature.FormalParams.Length);
            new WorklistAlgorithm<BasicBlock, BitVector>(analysis).Run(ctx.FlowGraph);

            // Each block's entry vector is split per variable into an index of a set of definitions.
            var setIndexes = new Dictionary<string, ushort>();
            foreach (var block in ctx.FlowGraph.Blocks)
            {
                var entry = block.GetDefUseBitVector();
                var defsIdxs = new ushort[ctx.VarDefinitions.Length];
                for (int v = 0; v < defsIdxs.Length; v++)
                {
                    var defs = ctx.VarDefinitions[v].Where(d => entry[d]).ToList();
                    // A definition belongs to one variable, so the key names one set of one variable
                    // (or the empty set).
                    string key = string.Join(",", defs);
                    if (!setIndexes.TryGetValue(key, out defsIdxs[v]))
                    {
                        defsIdxs[v] = (ushort)ctx.definitionSets.Count;
                        setIndexes.Add(key, defsIdxs[v]);
                        ctx.definitionSets.Add(defs.Select(d => ctx.Definitions[d]).ToArray());
                    }
                }
                block.SetDefinitionsAtTheBeginningOf(defsIdxs);
            }

            return ctx;
        }

        private void AddDefinition(LangElement element, int varIdx, bool isConditional)
        {
            VarDefinitions[varIdx].Add(Definitions.Count);
            Definitions.Add(new Definition(element, varIdx, isConditional));
        }

        /// <summary>
        /// Finds the definitions in the statements of a block, in the order in which they run, and
        /// adds their positions to <see cref="Block"/>.
        /// </summary>
        private sealed class DefinitionsVisitor : HierarchicalVisitorNoDecl
        {
            private readonly DefUseRoutineContext ctx;

            /// <summary>
            /// Depth of the parts of an expression that may not run.
            /// </summary>
            private int conditional;

            public DefinitionsVisitor(DefUseRoutineContext ctx)
            {
                this.ctx = ctx;
            }

            public List<int> Block { get; set; }

            /// <summary>
            /// Only a plain variable of the routine is defined; $this, auto-globals, fields, items
            /// and indirect names are not.
            /// </summary>
            private void Define(LangElement element, VariableUse variable)
            {
                var dv = variable as DirectVarUse;
                int varIdx;
                if (dv != null && dv.IsMemberOf == null && ctx.varNameToIndex.TryGetValue(dv.VarName, out varIdx))
                {
                    Block.Add(ctx.Definitions.Count);
                    ctx.AddDefinition(element, varIdx, conditional > 0);
                }
            }

            public override void VisitValueAssignEx(ValueAssignEx x)
            {
                base.VisitValueAssignEx(x);
                Define(x, x.LValue);
            }

            public override void VisitRefAssignEx(RefAssignEx x)
            {
                base.VisitRefAssignEx(x);
                Define(x, x.LValue);
            }

            public override void VisitIncDecEx(IncDecEx x)
            {
                base.VisitIncDecEx(x);
                Define(x, x.Variable);
            }

            /// <summary>
            /// The value is evaluated before the items are assigned. A nested list has no value of
            /// its own.
            /// </summary>
            public override void VisitListEx(ListEx x)
            {
                if (x.RValue != null) x.RValue.VisitMe(this);
                foreach (var lValue in x.LValues)
                {
                    if (lValue is ListEx)
                        lValue.VisitMe(this);
                    else
                        Define(x, lValue as VariableUse);
                }
            }

            /// <summary>
            /// The key and value are assigned by ForeachKey and ForeachCurrent, not here.
            /// </summary>
            public override void VisitForeachRewind(ForeachRewind x)
            {
                x.Foreach.Enumeree.VisitMe(this);
            }

            public override void VisitForeachCurrent(ForeachCurrent x)
            {
                if (x.Foreach.ValueVariable.List != null)
                    x.Foreach.ValueVariable.List.VisitMe(this);
                else
                    Define(x, x.Foreach.ValueVariable.Variable);
            }

            public override void VisitForeachKey(ForeachKey x)
            {
                Define(x, x.Foreach.KeyVariable.Variable);
            }

            public override void VisitCatchException(CatchException x)
            {
                Define(x, x.Variable);
            }

            public override void VisitGlobalStmt(GlobalStmt x)
            {
                foreach (var v in x.VarList)
                {
                    Define(x, v);
                }
            }

            public override void VisitStaticVarDecl(StaticVarDecl x)
            {
                Define(x, x.Variable);
            }

            /// <summary>
            /// The body of a closure belongs to another routine.
            /// </summary>
            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
            }

            /// <summary>
            /// The graph puts the returned or exit value into the block as a statement of its own
            /// before the return or exit, so it is not visited again.
            /// </summary>
            public override void VisitJumpStmt(JumpStmt x)
            {
            }

            public override void VisitExitEx(ExitEx x)
            {
            }

            public override void VisitConditionalEx(ConditionalEx x)
            {
                x.CondExpr.VisitMe(this);
                conditional++;
                if (x.TrueExpr != null) x.TrueExpr.VisitMe(this);
                x.FalseExpr.VisitMe(this);
                conditional--;
            }

            public override void VisitBinaryEx(BinaryEx x)
            {
                if (x.Operation == Operations.And || x.Operation == Operations.Or)
                {
                    x.LeftExpr.VisitMe(this);
                    conditional++;
                    x.RightExpr.VisitMe(this);
                    conditional--;
                }
                else
                {
                    base.VisitBinaryEx(x);
                }
            }
        }
    }
}
