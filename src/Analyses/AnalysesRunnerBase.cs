/*
 * Shared skeleton for analyses runners: it creates or reuses a routine's context, stores it on the
 * declaration, hands non-empty flow graphs to the subclass's DoRunAnalyses, and can drop the
 * context afterwards while keeping the types info. IsAnalyzed treats either stored object as a
 * finished run, so freeing and removal have to keep both in step. Subclasses supply the analyses
 * and may override Reanalyze and the removal hooks.
 */
using System;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Utils;
using PHP.Core.AST;
using FieldInfo = PHP.ControlFlow.Framework.Tables.FieldInfo;

namespace PHP.ControlFlow.Analyses
{
    public abstract class AnalysesRunnerBase : IAnalysesRunner
    {
        private ITypeTables typeTables;
        /// <summary>
        /// When true, RunAnalyses detaches the context after analysing and keeps only the
        /// RoutineTypesInfo on the declaration, so the routine still counts as analysed.
        /// </summary>
        private bool freeRoutineContexts;

        protected AnalysesRunnerBase(RoutineContext.Settings routineCtxSettings, ITypeTables typeTables,
            bool freeRoutineContexts = false)
        {
            RoutineContextSettings = routineCtxSettings;
            this.freeRoutineContexts = freeRoutineContexts;
            this.typeTables = typeTables;
        }

        public RoutineContext.Settings RoutineContextSettings { get; private set; }

        public bool IsAnalyzed(RoutineDecl routine)
        {
            return routine.GenericRoutineDecl.GetRoutineContext() != null || routine.GetRoutineTypesInfo() != null;
        }

        public RoutineTypesInfo RunAnalyses(RoutineDecl routine)
        {
            // An existing context is reused, so calling this on an analysed routine runs the
            // analyses again on the same context; AnalysisDriver guards against that with
            // IsAnalyzed.
            RoutineContext ctx = routine.GenericRoutineDecl.GetRoutineContext();
            if (ctx == null)
            {
                ctx = RoutineContext.Create(routine, typeTables, RoutineContextSettings);
            }
            routine.GenericRoutineDecl.SetRoutineContext(ctx);
            // A null or block-less flow graph skips the analyses, but the context and its types
            // info are still stored and returned.
            if (ctx.FlowGraph != null && ctx.FlowGraph.Blocks.Any())
            {
                DoRunAnalyses(ctx, typeTables);
            }
            if (freeRoutineContexts)
            {
                routine.GenericRoutineDecl.SetRoutineContext(null);
                routine.SetRoutineTypesInfo(ctx.RoutineTypesInfo);
            }
            return ctx.RoutineTypesInfo;
        }

        protected abstract void DoRunAnalyses(RoutineContext context, ITypeTables tables);


        public void RunAnalysesOnGlobalCode(GlobalCode globalCode, FileInfo fileInfo)
        {
            // Global code always gets a fresh context and is never freed, whatever the
            // freeRoutineContexts flag says.
            RoutineContext ctx = RoutineContext.Create(globalCode, fileInfo, RoutineContextSettings);
            globalCode.SetRoutineContext(ctx);
            if (ctx.FlowGraph != null && ctx.FlowGraph.Blocks.Any())
            {
                DoRunAnalyses(ctx, typeTables);
            }
        }

        public void RemoveAnalysesResults(RoutineDecl routine)
        {
            routine.GenericRoutineDecl.SetRoutineContext(null);
            // The types info left by a freed context would still mark the routine as analysed.
            routine.SetRoutineTypesInfo(null);
            DoRemoveAnalysesResults(routine);
        }

        public virtual void RemoveAnalysesResults(FieldDecl field)
        {
            FieldInfo info = field.EnsureFieldInfo();
            // Unknown fields are left as they are; others keep their expected type but go back to
            // uninitialized data.
            if (!info.IsUnknown)
            {
                field.SetFieldInfo(new FieldInfo(info.ExpectedType, Framework.TypeAnalysis.ExTypeInfoData.Uninitialized, null));
            }
        }

        protected virtual void DoRemoveAnalysesResults(RoutineDecl routine)
        {
        }


        public virtual RoutineContext.AddedData Reanalyze(BasicBlock block, int lastStmtToAnalyzeIndex, Statement additionalStatement, RoutineContext context, ITypeTables typeTables)
        {
            throw new NotImplementedException(GetType().Name + " does not support re-analyzing.");
        }
    }
}
