/*
 * Front end for analysing parsed files: factory methods wire either a warning-reporting static
 * runner or a plain type analysis runner to fresh Tables and CodeTables, and the instance methods
 * route files, functions, class methods and global code to that runner. AnalyzeFile handles
 * top-level functions first, then every method of every type, then the file's global code.
 * Routines already analysed are skipped, so repeated calls do no work until the runner's
 * RemoveAnalysesResults clears them. Reanalyze passes one added statement to the runner, which
 * throws if it lacks re-analysis support.
 */
using System;
using System.Linq;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Utils;
using PHP.Core.AST;
using PHP.Core.Reflection;

namespace PHP.ControlFlow.Analyses
{
    /// <summary>
    /// Main class used for code analysis. Table handling, AST updating and syntax analysis are wrapped here.
    /// Updating of an existing file (FileDecl) is done by <see cref="UpdateAndAnalyze"/>.
    /// </summary>
    public class AnalysisDriver
    {
        /// <summary>
        /// Analyses runner used for syntax and flow analysis.
        /// </summary>
        private IAnalysesRunner analysesRunner;

        public AnalysisDriver(IAnalysesRunner analysesRunner, ICodeTables codeTables, Tables tables)
        {
            this.analysesRunner = analysesRunner;
            CodeTables = codeTables;
            TypeTables = tables;
        }

        public static AnalysisDriver CreateStaticAnalysisDriver(Action<Warning> onWarning, ITypeTables[] customTypeTables)
        {
            return CreateStaticAnalysisDriver(new ActionWarningSink(onWarning), customTypeTables);
        }

        public static AnalysisDriver CreateStaticAnalysisDriver(IWarningSink warningSink, params ITypeTables[] customTypeTables)
        {
            // Defaults for a full static run: field type infos are initialised in the code tables,
            // and type analysis reports warnings and analyses fields.
            return CreateStaticAnalysisDriver(warningSink, new CodeTablesSettings { InitFieldTypeInfos = true },
                                              new TypeAnalysis.TypeAnalysisSettings {
                                                  WarningsAnalysis = true, FieldsAnalysis = true
                                              },
                                              new WarningAnalysisSettings(), customTypeTables);
        }

        public static AnalysisDriver CreateStaticAnalysisDriver(Action<Warning> onWarning,
            CodeTablesSettings codeTablesSettings, TypeAnalysis.TypeAnalysisSettings settings, 
            WarningAnalysisSettings warningSettings, params ITypeTables[] customTypeTables)
        {
            return CreateStaticAnalysisDriver(new ActionWarningSink(onWarning), codeTablesSettings,
                settings, warningSettings, customTypeTables);
        }

        public static AnalysisDriver CreateStaticAnalysisDriver(IWarningSink warningSink, 
            CodeTablesSettings codeTablesSettings, TypeAnalysis.TypeAnalysisSettings settings, WarningAnalysisSettings warningSettings,
            params ITypeTables[] customTypeTables)
        {
            // The same Tables instance is given to the runner and then extended with a resolver
            // built over that runner and the code tables, so runner and resolver refer to each
            // other through it.
            Tables tables = new Tables(customTypeTables);
            CodeTables codeTables = new CodeTables(codeTablesSettings);
            StaticAnalysesRunner analysesRunner = new StaticAnalysesRunner(warningSink, codeTablesSettings, tables, settings, warningSettings);
            var dependencyResolver = new FileBaseDependencyResolver(analysesRunner, codeTables);
            tables.AddTables(dependencyResolver);
            return new AnalysisDriver(analysesRunner, codeTables, tables);
        }

        public static AnalysisDriver CreateTypeAnalysisDriver(CodeTablesSettings codeTablesSettings, TypeAnalysis.TypeAnalysisSettings settings,
            params ITypeTables[] customTypeTables)
        {
            Tables tables = new Tables(customTypeTables);
            CodeTables codeTables = new CodeTables(codeTablesSettings);
            // Positions and unused annotations are recorded only when warnings analysis is on,
            // dead code is removed before type analysis, and contexts are kept since the base
            // default for freeing is used.
            var analysesRunner = new TypeAnalysisRunner(
                new RoutineContext.Settings(){ CodeTablesSettings = codeTablesSettings, RecordPositions = settings.WarningsAnalysis, RecordUnusedAnnotations = settings.WarningsAnalysis}, 
                tables, settings, removeDeadCode: true);
            var dependencyResolver = new FileBaseDependencyResolver(analysesRunner, codeTables);
            tables.AddTables(dependencyResolver);
            return new AnalysisDriver(analysesRunner, codeTables, tables);
        }

        public static AnalysisDriver CreateTypeAnalysisDriver(params ITypeTables[] customTables)
        {
            return CreateTypeAnalysisDriver(new CodeTablesSettings(), new TypeAnalysis.TypeAnalysisSettings(), customTables);
        }

        public ICodeTables CodeTables { get; private set; }
        public Tables TypeTables { get; set; }

        /// <summary>
        /// Updates information for a file represented by <paramref name="filename"/> from the given AST. 
        /// Then analysis is run on updated file
        /// </summary>
        /// <param name="filename">Name of the file to be updated. The file must already be in AST and analyzer's tables.</param>
        /// <param name="x">Ast to update file information from. </param>
        public FileInfo UpdateAndAnalyze(string filename, GlobalCode x)
        {
            // The updated FileInfo from the code tables is analysed before it is returned, so
            // callers receive it with results attached.
            var fileInfo = CodeTables.UpdateAST(filename, x);
            AnalyzeFile(fileInfo);
            return fileInfo;
        }

        public void AnalyzeFile(FileInfo fileInfo)
        {
            foreach (var functionDecl in fileInfo.Functions)
            {
                AnalyzeRoutine(functionDecl);
            }

            foreach (TypeDecl type in fileInfo.Types)
            {
                foreach (MethodDecl method in type.Members.OfType<MethodDecl>())
                {
                    // Methods are wrapped together with their declaring type, while top-level
                    // functions get a RoutineDecl with a null type.
                    AnalyzeRoutine(new RoutineDecl(method, type));
                }
            }

            // Global code is analysed last, after every function and method of the file.
            AnalyzeGlobalCode(fileInfo);
        }

        public void AnalyzeGlobalCode(FileInfo fileInfo)
        {
            analysesRunner.RunAnalysesOnGlobalCode(fileInfo.GlobalCode, fileInfo);
        }

        public void AnalyzeRoutine(FunctionDecl routine)
        {
            AnalyzeRoutine(new RoutineDecl(routine, null));
        }

        public void AnalyzeRoutine(RoutineDecl routine)
        {
            // Without this check RunAnalyses would reuse the stored context and run the analyses a
            // second time.
            if (analysesRunner.IsAnalyzed(routine))
            {
                return;
            }

            analysesRunner.RunAnalyses(routine);
        }

        public RoutineContext.AddedData Reanalyze(RoutineDecl routine, BasicBlock block, int lastStmtToAnalyzeIndex, Statement additionalStatement, RoutineContext context)
        {
            new TablesContext(routine, routine.GenericRoutineDecl.GetFileInfo(), null);
            // This driver's TypeTables are used for the re-analysis rather than the tables the
            // runner was built with; runners that do not override Reanalyze throw
            // NotImplementedException.
            return analysesRunner.Reanalyze(block, lastStmtToAnalyzeIndex, additionalStatement, context, TypeTables);
        }
    }
}
