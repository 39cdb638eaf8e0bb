/*
 * Full static analysis of a routine: dead code is removed, constant propagation and type analysis
 * alternate with further dead-code removal until nothing more is removed, and then return types,
 * exit points, Phil-level warnings and unused variables are checked and reported to the warning
 * sink. Reanalyze handles one statement added to an analysed block and reports only warnings that
 * touch that statement. Both settings objects are non-null after construction, so later code reads
 * them without checks.
 */
using System;
using PHP.Core.AST;
using PHP.ControlFlow.Analyses.TypeAnalysis;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.Utils;
using PHP.Core.Reflection;

namespace PHP.ControlFlow.Analyses
{
    public partial class StaticAnalysesRunner : AnalysesRunnerBase
    {
        private TypeAnalysisSettings typeAnalysisSettings;
        private WarningAnalysisSettings warningAnalysisSettings;
        private IWarningSink warningSink;
        private static readonly Logger log = new Logger("static-analysis");
        
        /// <summary>
        /// Convenience overload: the action is wrapped in an ActionWarningSink and no warning
        /// settings are passed, so defaults apply and contexts are kept.
        /// </summary>
        public StaticAnalysesRunner(Action<Warning> onWarning, CodeTablesSettings codeTablesSettings
            , ITypeTables typeTables, TypeAnalysisSettings typeAnalysisSettings = null)
            : this(new ActionWarningSink(onWarning), codeTablesSettings, typeTables, typeAnalysisSettings, null)
        {
        }

        /// <summary>
        /// Routine contexts record positions and unused annotations, since the warnings need
        /// them. Null settings fall back to the defaults; the warning settings also decide
        /// whether routine contexts are freed after analysis.
        /// </summary>
        public StaticAnalysesRunner(IWarningSink warningSink, CodeTablesSettings codeTablesSettings,
            ITypeTables typeTables, TypeAnalysisSettings typeAnalysisSettings, WarningAnalysisSettings warningAnalysisSettings)
            : base(new RoutineContext.Settings { CodeTablesSettings = codeTablesSettings, RecordPositions = true, RecordUnusedAnnotations = true },
                typeTables, warningAnalysisSettings != null && warningAnalysisSettings.FreeRoutineContexts)
        {
            this.warningSink = warningSink;
            this.typeAnalysisSettings = typeAnalysisSettings != null ? typeAnalysisSettings : new TypeAnalysisSettings();
            this.warningAnalysisSettings = warningAnalysisSettings != null ? warningAnalysisSettings : new WarningAnalysisSettings();
        }
       

        protected override void DoRunAnalyses(RoutineContext ctx, ITypeTables tables)
        {
            log.WriteLine("Analyzing {0}.", ctx.RoutineTypesInfo.RoutineDecl);

            // The first removal runs before any data flow, and OrderNodes follows it so the passes
            // below work only on the remaining blocks.
            ctx.FlowGraph.RemoveDeadCode(ctx.RoutineTypesInfo.RoutineDecl, warningSink);

            ctx.FlowGraph.OrderNodes();

            log.WriteLine("Analyzing {0} - dead code removed", ctx.RoutineTypesInfo.RoutineDecl);

            bool removedNodes;
            // Constant propagation and type analysis can each prove branches dead; the loop
            // repeats while removing nodes may expose more constants, that is when either
            // dead-code removal in one pass removed nodes.
            do
            {
                removedNodes = false;

                var constPropagation = new ConstantPropagationAnalysis(tables, ctx);
                // Both analyses are rebuilt on each iteration so they start from the current,
                // pruned flow graph.
                var exprEvaluator = new ExpressionEvaluator(ctx, tables);

                constPropagation.Analyze();
                // The evaluator is run after each analysis and before each removal, so each
                // removal works on the graph as just evaluated.
                exprEvaluator.VisitFlowGraph(ctx.FlowGraph);

                removedNodes = ctx.FlowGraph.RemoveDeadCode(ctx.RoutineTypesInfo.RoutineDecl, warningSink);

                log.WriteLine("Analyzing {0} - constant propagation, dead code removed {1}", ctx.RoutineTypesInfo.RoutineDecl, removedNodes);

                FlowGraphTypeAnalysis.Analyze(ctx, tables, typeAnalysisSettings);
                exprEvaluator.VisitFlowGraph(ctx.FlowGraph);
                var removedByTypeAnalysis = ctx.FlowGraph.RemoveDeadCode(ctx.RoutineTypesInfo.RoutineDecl, warningSink);
                removedNodes |= removedByTypeAnalysis;

                log.WriteLine("Analyzing {0} - type analysis, dead code removed {1}", ctx.RoutineTypesInfo.RoutineDecl, removedByTypeAnalysis);

            } while (removedNodes);


            // Global code is skipped here, as it is for the exit-point warning and the
            // unused-variable analysis.
            if (!ctx.IsGlobalCode)
            {
                ReturnTypeChecker.Check(ctx, warningAnalysisSettings, warningSink);
            }

            // A missing exit, or one removed as dead code, with blocks present means the routine
            // cannot finish normally, for example an endless loop.
            if ((ctx.FlowGraph.Exit == null || ctx.FlowGraph.Exit.IsDeadCode) && !ctx.IsGlobalCode && ctx.FlowGraph.Blocks.Any())
            {
                warningSink.Report(new Warning(AnalysisWarnings.NoExitPoint,
                    ctx.RoutineTypesInfo.RoutineDecl, ctx.RoutinePosition));
            }

            // Warnings are gathered over all blocks first and reported afterwards, in the
            // discoverer's order.
            var warningDiscoverer = new PhilWarningsDiscoverer(ctx, tables, typeAnalysisSettings,
                warningAnalysisSettings);
            foreach (var block in ctx.FlowGraph.Blocks)
            {
                warningDiscoverer.Linearize(block);
            }

            foreach (var warning in warningDiscoverer.Warnings)
            {
                warningSink.Report(warning);
            }

            if (!ctx.IsGlobalCode && ctx.Body.Count > 0)
            {
                // Unused-variable analysis needs a non-empty body; whether unused parameters are
                // reported depends on the settings and on the method's place in its type
                // hierarchy.
                var ignoreUnusedParams = GetIgnoreUnusedParams(ctx, tables);
                UnusedVarAnalysis.Analyze(ctx, warningSink, warningAnalysisSettings.IgnoreUnusedCatchVariables,
                    ignoreUnusedParams);
            }

            log.WriteLine("Analyzing {0} - warnings reported, analysis done.", ctx.RoutineTypesInfo.RoutineDecl);

        }

        public override RoutineContext.AddedData Reanalyze(BasicBlock block, int lastStmtToAnalyzeIndex, Statement additionalStatement, RoutineContext context, ITypeTables typeTables)
        {
            // The statement is added to the context and preprocessed before type analysis runs
            // over the block up to lastStmtToAnalyzeIndex plus the new statement.
            var addedData = context.AddStatements(new[] { additionalStatement });
            var typeAnalysis = new FlowGraphTypeAnalysis(context, typeTables, typeAnalysisSettings);
            PhilVisitor.Preprocess(additionalStatement, context);
            typeAnalysis.AddStatementAndAnalyze<TypesDataFlow>(block, lastStmtToAnalyzeIndex, additionalStatement);
            var warningDiscoverer = new PhilWarningsDiscoverer(context, typeTables, typeAnalysisSettings,
                warningAnalysisSettings);
            // Statements 0 through lastStmtToAnalyzeIndex are walked before the new one; with an
            // index of 2 that is statements 0, 1 and 2, so the index has to be below the block's
            // statement count.
            for (int i = 0; i <= lastStmtToAnalyzeIndex; i++)
                warningDiscoverer.Linearize(block.Statements[i]);

            warningDiscoverer.Linearize(additionalStatement);
            foreach (var warning in warningDiscoverer.Warnings)
            {
                // Only warnings overlapping the added statement are passed on, and a NoExitPoint
                // warning is dropped in global code.
                if (warning.Span.OverlapsWith(additionalStatement.Span) && (warning.WarningType != AnalysisWarnings.NoExitPoint || !context.IsGlobalCode))
                    warningSink.Report(warning);
            }
            return addedData;
        }

        private bool GetIgnoreUnusedParams(RoutineContext ctx, ITypeTables tables)
        {
            // The global setting wins; functions that are not methods then always report unused
            // parameters.
            if (warningAnalysisSettings.IgnoreUnusedParameters)
                return true;

            RoutineDecl routine = ctx.RoutineTypesInfo.RoutineDecl;
            if (!routine.IsMethod)
                return false;
            
            // A method that is not sealed can be overridden, so with this setting its unused
            // parameters are not reported.
            if (!ctx.RoutineTypesInfo.IsSealed && warningAnalysisSettings.NoUnusedVariablesForOverrideableMethods)
                return true;

            TypeDecl type = ctx.RoutineTypesInfo.RoutineDecl.TypeDecl;
            foreach (var superType in tables.GetAllSuperTypes(type.GetQualifiedName()))
            {
                // A null entry among the super types is enough to ignore unused parameters.
                if (superType == null)
                    return true;

                ITypeInfo superTypeInfo = tables.GetType(superType.Value);
                IRoutineTypesInfo method = superTypeInfo.GetMethodTypesInfo(ctx.GetTablesContext(), ctx.RoutineTypesInfo.RoutineDecl.Name);
                // The method ignores unused parameters as soon as any super type has a known,
                // non-sealed method of the same name.
                if (method != null && method != UnknownRoutineTypesInfo.Instance && !method.IsSealed)
                    return true;
            }

            return false;
        }
    }
}
