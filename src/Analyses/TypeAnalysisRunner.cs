/*
 * Runs type analysis alone on a routine, optionally after removing dead code, and supports adding
 * one statement to an analysed block and running type analysis again from there.
 */
using PHP.ControlFlow.Analyses.TypeAnalysis;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core.AST;

namespace PHP.ControlFlow.Analyses
{
    public class TypeAnalysisRunner : AnalysesRunnerBase
    {
        TypeAnalysisSettings typeAnalysisSettings;
        bool removeDeadCode;

        public TypeAnalysisRunner(RoutineContext.Settings routineContextSettings, ITypeTables typeTables, 
            TypeAnalysisSettings settings = null, bool removeDeadCode = true)
            : base(routineContextSettings, typeTables)
        {
            typeAnalysisSettings = settings != null ? settings : new TypeAnalysisSettings();
            this.removeDeadCode = removeDeadCode;
        }

        protected override void DoRunAnalyses(RoutineContext context, ITypeTables tables)
        {
            if (removeDeadCode)
            {
                // The removal gets no routine and no warning sink, and nodes are ordered only on
                // this path.
                context.FlowGraph.RemoveDeadCode(null, null);
                context.FlowGraph.OrderNodes();
            }
            FlowGraphTypeAnalysis.Analyze(context, tables, typeAnalysisSettings);
        }

        public FlowGraphTypeAnalysis GetTypeAnalysis(RoutineContext context, ITypeTables tables)
        {
            return new FlowGraphTypeAnalysis(context, tables, typeAnalysisSettings);
        }

        public override RoutineContext.AddedData Reanalyze(BasicBlock block, int lastStmtToAnalyzeIndex, Statement additionalStatement, RoutineContext context, ITypeTables typeTables)
        {
            var addedData = context.AddStatements(new[] { additionalStatement });
            // The new statement is added to the context and preprocessed before a fresh type
            // analysis runs over the block up to lastStmtToAnalyzeIndex plus that statement.
            PhilVisitor.Preprocess(additionalStatement, context);
            var typeAnalysis = GetTypeAnalysis(context, typeTables);
            typeAnalysis.AddStatementAndAnalyze<TypesDataFlow>(block, lastStmtToAnalyzeIndex, additionalStatement);
            return addedData;
        }
    }
}
