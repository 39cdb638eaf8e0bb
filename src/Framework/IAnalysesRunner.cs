using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Framework
{
    /// <summary>
    /// Provides interface to produce and access flow graph analyses results.
    /// </summary>
    public interface IAnalysesRunner
    {

        /// <summary>
        /// Check if the <paramref name="routine"/> has already been analyzed.
        /// </summary>
        bool IsAnalyzed(RoutineDecl routine);

        /// <summary>
        /// Run analyses on a <paramref name="routine"/> and get routine context
        /// that contains analyses results.
        /// </summary>
        RoutineTypesInfo RunAnalyses(RoutineDecl routine);

        /// <summary>
        /// Analyzes top-level file code, which has no RoutineDecl and so returns no
        /// RoutineTypesInfo.
        /// </summary>
        void RunAnalysesOnGlobalCode(GlobalCode globalCode, FileInfo fileInfo);

        /// <summary>
        /// Remove previously computed analyses results.
        /// </summary>
        void RemoveAnalysesResults(RoutineDecl routine);

        /// <summary>
        /// Remove previously computed analyses results for the field.
        /// </summary>
        void RemoveAnalysesResults(FieldDecl field);

        /// <summary>
        /// Re-runs analysis of a block up to the given statement index with one extra statement
        /// added. It returns what was added so that it can later be undone.
        /// </summary>
        RoutineContext.AddedData Reanalyze(BasicBlock block, int lastStmtToAnalyzeIndex, Statement additionalStatement, RoutineContext context, ITypeTables typeTables);
    }
}
