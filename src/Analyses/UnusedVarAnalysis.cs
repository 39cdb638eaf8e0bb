using System;
using System.Collections.Generic;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Phil;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.AST;
using PHP.Core;

namespace PHP.ControlFlow.Analyses
{
    /// <summary>
    /// Computes variables that are declared in a routine and are not used anywhere in it.
    /// </summary>
    public class UnusedVarAnalysis
    {
        /// <summary>
        /// Enumerates indices of local variables that are not used in a routine.
        /// </summary>
        /// <param name="routineContext">Processed routine.</param>
        /// <param name="ignoreUnusedExceptionVarsInCatch">If true, does not report unused catch variables.</param> 
        public static IEnumerable<int> Analyze(RoutineContext routineContext, bool ignoreUnusedExceptionVarsInCatch = true, bool ignoreUnusedParameters = true)
        {
            // One bit per local variable. A set bit means the variable counts as used.
            var dataFlow = new BitVector(routineContext.VarsCount);

            var visitor = new Visitor { DataFlow = dataFlow, Context = routineContext, IgnoreUnusedExceptionVarsInCatch = ignoreUnusedExceptionVarsInCatch };

            // Possible pointers, globals, ignored variables and (optionally) parameters
            // are considered used in advance.
            for (int i = 0; i < routineContext.VarsCount; i++)
            {
                // Marked before any block is visited, so these variables are never reported
                // regardless of the flow graph.
                if (routineContext.CanBePointer(i) || routineContext.IsGlobal(i) || ((routineContext.IsParameter(i) && ignoreUnusedParameters || routineContext.IgnoreUnused(i))))
                    dataFlow[i] = true;
            }

            // Linearize all blocks and test all variable nodes for 'true' in the input data flow.
            foreach (var block in routineContext.FlowGraph.Blocks)
                visitor.Linearize(block);

            // Variables still unset after all blocks are unused. By-reference parameters are
            // excluded because the caller may read them.
            for (int i = 0; i < routineContext.VarsCount; i++)
            {
                if (!dataFlow[i] && !routineContext.RoutineTypesInfo.IsParamPassedByRef(i))
                    yield return i;
            }
        }

        /// <summary>
        /// Reports one UnusedVariable warning for each index from the enumerating overload, with
        /// the variable's own position as both span and argument.
        /// </summary>
        public static void Analyze(RoutineContext routineContext, IWarningSink warningSink, bool ignoreUnusedExceptionVarsInCatch = true, bool ignoreUnusedParameters = true)
        {
            foreach (var i in UnusedVarAnalysis.Analyze(routineContext, ignoreUnusedExceptionVarsInCatch, ignoreUnusedParameters))
            {
                warningSink.Report(new Warning(AnalysisWarnings.UnusedVariable, routineContext.RoutineTypesInfo.RoutineDecl, routineContext.GetVarPosition(i), routineContext.GetVarPosition(i)));
            }
        }

        /// <summary>
        /// Visits control flow graph nodes of a basic block and 
        /// marks the variables used by those in the data flow.
        /// </summary>
        private class Visitor : PhilVisitor
        {
            public BitVector DataFlow { get; set; }

            public RoutineContext Context { get; set; }

            public bool IgnoreUnusedExceptionVarsInCatch { get; set; }

            /// <summary>
            /// Empty on purpose: list() targets are writes, so they do not mark any variable as
            /// used.
            /// </summary>
            protected override void VisitListEx(ListEx listEx, ListExInfo listExInfo)
            {
            }

            protected override void VisitEmptyEx(EmptyEx x)
            {
                base.VisitEmptyEx(x);
            }

            protected override void VisitVarLikeConstruct(VarLikeConstructUse x, VarLikeConstructInfo info, VarUseContext ctx)
            {
                // Only reads count as use. Writes and array-reference items do not set the bit.
                if (!ctx.Type.IsLValue() && !ctx.Type.HasFlag(VarUseContextType.ArrayRefItem))
                    VisitUsage(info);
            }

            /// <summary>
            /// A global declaration binds the name to outer state, so the local counts as used.
            /// </summary>
            protected override void VisitGlobalVarDecl(DirectVarUse x)
            {
                DataFlow[x.GetVarIndex(Context)] = true;
            }

            protected override void VisitDirectFcnCall(DirectFcnCall x)
            {
                // Following code is a bit of a hack to provide the ability to check arguments of func_get_args being used,
                // as if they were directly referenced.
                if (x.IsMemberOf == null)
                {
                    // func_get_args and func_get_arg read parameters without naming them, so every
                    // formal parameter counts as used. Only unqualified calls are matched, in any
                    // letter case as PHP names functions.
                    if (x.QualifiedName.Name.Equals("func_get_args") || x.QualifiedName.Name.Equals("func_get_arg"))
                    {
                        var signature = Context.RoutineTypesInfo.Signature;
                        foreach (var p in signature.FormalParams)
                        {
                            DataFlow[Context.GetVarIndex(p.Name)] = true;
                        }
                    }
                }
            }

            protected override void VisitCatchException(Framework.AST.CatchException x)
            {
                // Catch variables are by default considered it be used in the catch block
                if (IgnoreUnusedExceptionVarsInCatch)
                    DataFlow[Context.GetVarIndex(x.Variable.VarName)] = true;
            }

            /// <summary>
            /// Variables captured by a closure's use clause are read by the closure body, which is
            /// not visited here.
            /// </summary>
            protected override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                // Use variables are considered used;
                if (x.UseParams != null)
                {
                    foreach (var p in x.UseParams)
                    {
                        DataFlow[Context.GetVarIndex(p.Name)] = true;
                    }
                }
            }
            
            /// <summary>
            /// Iterating a foreach reads its enumerated expression.
            /// </summary>
            protected internal override void VisitForeachRewind(ForeachRewind x)
            {
                VisitUsage(GetVarLikeConstructInfo(x.Foreach.Enumeree));
            }

            /// <summary>
            /// Only direct local variables map to a bit. Fields, array items and indirect uses set
            /// nothing.
            /// </summary>
            private void VisitUsage(VarLikeConstructInfo x)
            {
                var direct = x as DirectLocalVarInfo;
                if (direct != null)
                    DataFlow[direct.GetVarIndex(Context)] = true;
            }
        }
    }
}
