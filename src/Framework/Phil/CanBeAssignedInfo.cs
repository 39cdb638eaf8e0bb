/*
 * Declares the contract for an assignable target: it handles an assignment from a right-hand
 * expression with that expression's type, and it reports its expected type and the variables it
 * must or may reference. The kinds of context in which a variable can be used are defined
 * alongside it.
 */
using System.Collections.Generic;
using PHP.ControlFlow.Framework.PointsTo;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Phil
{
    # region CanBeAssignedInfo

    public interface ICanBeAssignedInfo
    {
        void HandleAssignment(Expression rvalue, ExTypeInfo rvalueType, StatementContext ctx, bool isRefAssignment);

        ExTypeInfo GetExpectedTypeInfo(StatementContext ctx);

        IEnumerable<int> GetMustReferenceVars(StatementContext ctx, bool isRefAssignment);

        IEnumerable<int> GetMayReferenceVars(StatementContext ctx, bool isRefAssignment);
    }

    /// <summary>
    /// Context in which a variable is used.
    /// </summary>
    public enum VarUseContextType
    {
        /// <summary>
        /// Each nonzero value is a distinct power of two, so several contexts can be combined
        /// bitwise.
        /// </summary>
        None = 0,
        LValue = 2,
        ActualParameter = 4,
        ForeachKey = 8,
        ForeachVariable = 16,
        ArrayLValue = 32,
        IntrinsicFuncActualParameter = 64,
        ArrayRefItem = 128,
    }

    # endregion CanBeAssignedInfo
}
