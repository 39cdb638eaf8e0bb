/*
 * Lets type-analysis code read and write an ITypesDataFlow by AST node instead of by slot index:
 * each helper first resolves the variable to its index within the routine context, then calls the
 * flow's own index-based getter or setter.
 */
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    public static class TypesDataFlowExtensions
    {
        #region Data Manipulation

        /// <summary>
        /// Helper method, that sets variable type info.
        /// </summary>
        public static void SetTypeInfo(this ITypesDataFlow flow, LangElement x, VariableName name, RoutineContext ctx, ExTypeInfo typeInfo)
        {
            var varIdx = x.GetVarIndex(name, ctx);
            flow.SetTypeInfo(varIdx, typeInfo);
        }

        /// <summary>
        /// Overload for a DirectVarUse, whose index comes from the use itself and the context, with
        /// no separate name.
        /// </summary>
        public static void SetTypeInfo(this ITypesDataFlow flow, DirectVarUse dirVarUse, RoutineContext ctx, ExTypeInfo typeInfo)
        {
            var varIdx = dirVarUse.GetVarIndex(ctx);
            flow.SetTypeInfo(varIdx, typeInfo);
        }

        /// <summary>
        /// Kills given direct variable use.
        /// </summary>
        public static void Kill(this ITypesDataFlow flow, DirectVarUse dirVarUse, RoutineContext ctx)
        {
            // Killing forgets what is known: the slot becomes ExTypeInfo.AnyType, the same value
            // KillAll writes to every slot.
            var varIdx = dirVarUse.GetVarIndex(ctx);
            flow.SetTypeInfo(varIdx, ExTypeInfo.AnyType);
        }

        public static void Kill(this ITypesDataFlow flow, LangElement x, VariableName name, RoutineContext ctx)
        {
            var varIdx = x.GetVarIndex(name, ctx);
            flow.SetTypeInfo(varIdx, ExTypeInfo.AnyType);
        }

        #endregion

        #region Control Flow

        /// <summary>
        /// Helper method, that gets variable type info.
        /// </summary>
        public static ExTypeInfo GetTypeInfo(this ITypesDataFlow flow, LangElement x, VariableName name, RoutineContext ctx, bool lValueCtx = false)
        {
            // lValueCtx defaults to false and is only passed through; the TypesDataFlow
            // implementation returns the slot whatever its value.
            var varIdx = x.GetVarIndex(name, ctx);
            return flow.GetTypeInfo(varIdx, lValueCtx);
        }

        public static ExTypeInfo GetTypeInfo(this ITypesDataFlow flow, DirectVarUse dirVarUse, RoutineContext ctx, bool lValueCtx = false)
        {
            var varIdx = dirVarUse.GetVarIndex(ctx);
            return flow.GetTypeInfo(varIdx, lValueCtx);
        }

        #endregion
    }
}
