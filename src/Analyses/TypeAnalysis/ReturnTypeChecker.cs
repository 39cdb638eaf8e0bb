using PHP.ControlFlow.Framework.Utils;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.AST;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    public static class ReturnTypeChecker
    {
        public static void Check(RoutineContext ctx, WarningAnalysisSettings settings, IWarningSink warningSink)
        {
            ExTypeInfo returnTypeHint = ctx.RoutineTypesInfo.ReturnTypeHint;
            // The check is skipped when there is no declared type, the type is any type, or the
            // type allows null, because then falling off the end is allowed.
            if (returnTypeHint.IsAnyType || returnTypeHint.IsUninitialized || returnTypeHint.HasTypeCode(PhpTypeCode.Null)) {
                return;
            }
            var cfg = ctx.FlowGraph;
            // Whether a bare "return;" counts as returning depends on the declared type: object
            // types use the null setting, other types use the default-value setting.
            var allowEmpty = settings.AssumeEmptyReturnReturnsDefaultValue && !returnTypeHint.IsObject ||
                settings.AssumeEmptyReturnReturnsNull && returnTypeHint.IsObject;

            // Without an exit no path returns (NoExitPoint tells that); if the exit block itself
            // ends the routine, every path has returned.
            if (cfg.Exit == null || cfg.Exit.EndsWithReturnOrExit(allowEmpty)) return;

            // One warning per routine is enough, so the loop stops at the first predecessor that
            // does not return. Dead edges and blocks removed as dead code are no paths.
            foreach (var e in cfg.Exit.Previous)
            {
                if (!e.IsDeadEdge && !e.Source.IsDeadCode && !e.Source.EndsWithReturnOrExit(allowEmpty))
                {
                    warningSink.Report(new Warning(AnalysisWarnings.NotAllPathsReturnForNonVoidFunction, 
                        ctx.RoutineTypesInfo.RoutineDecl, ctx.RoutinePosition, ctx.RoutineTypesInfo.RoutineDecl.Name, returnTypeHint.ToUserString(ctx.TypeInfoContext)));
                    break;
                }
            }
        }

        static bool EndsWithReturnOrExit(this BasicBlock block, bool allowEmpty)
        {
            int cnt = block.Statements.Count;
            // An empty block is taken as not returning.
            if (cnt == 0) return false;
            var le = block.Statements[cnt - 1];
            var jmp = le as PHP.Core.AST.JumpStmt;
            if (jmp != null)
            {
                if (jmp.Type == PHP.Core.AST.JumpStmt.Types.Return)
                {
                    if (jmp.Expression != null || allowEmpty) return true;
                }
            }
            // Exit and throw end the path, so a value is never required after them.
            return le is PHP.Core.AST.ExitEx || le is PHP.Core.AST.ThrowStmt;
        }
    }
}
