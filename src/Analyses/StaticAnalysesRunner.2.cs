using PHP.ControlFlow.Analyses.TypeAnalysis;
using PHP.ControlFlow.Framework.Tables;

namespace PHP.ControlFlow.Analyses
{
    public partial class StaticAnalysesRunner
    {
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
    }
}
