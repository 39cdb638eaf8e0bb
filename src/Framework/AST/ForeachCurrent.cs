using System;
using PHP.Core.AST;
using PHP.Core;

namespace PHP.ControlFlow.Framework.AST
{
    /// <summary>
    /// Stands for fetching the current element of a foreach loop into its value variable (or list).
    /// It shares the span of the foreach statement.
    /// </summary>
    public sealed class ForeachCurrent : Expression, IIntermediateASTElement
    {
        public ForeachCurrent(ForeachStmt foreachStmt)
            : base(foreachStmt.Span)
        {
            this.Foreach = foreachStmt;
        }

        /// <summary>
        /// The foreach statement this element belongs to.
        /// </summary>
        public ForeachStmt Foreach { get; private set; }

        public override void VisitMe(TreeVisitor visitor)
        {
            ((HierarchicalVisitor)visitor).VisitForeachCurrent(this);
        }

        /// <summary>
        /// Prints the assignment to the value variable, or to the list, that the element stands for.
        /// </summary>
        public string ToString(SourceUnit unit)
        {
            var valueTarget = Foreach.ValueVariable.List != null
                ? (LangElement)Foreach.ValueVariable.List
                : Foreach.ValueVariable.Variable;
            return unit.GetSourceCode(valueTarget.Span) + " = current(" + unit.GetSourceCode(Foreach.Enumeree.Span) + ")";
        }
    }
}
