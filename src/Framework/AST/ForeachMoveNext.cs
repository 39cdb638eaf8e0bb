using System;
using PHP.Core.AST;
using PHP.Core;

namespace PHP.ControlFlow.Framework.AST
{
    /// <summary>
    /// Stands for the step of a foreach loop to the next element of the enumerated value.
    /// It shares the span of the foreach statement.
    /// </summary>
    public sealed class ForeachMoveNext : Expression, IIntermediateASTElement
    {
        public ForeachMoveNext(ForeachStmt foreachStmt)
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
            ((HierarchicalVisitor)visitor).VisitForeachMoveNext(this);
        }

        public string ToString(SourceUnit unit)
        {
            return "next(" + unit.GetSourceCode(Foreach.Enumeree.Span) + ")";
        }
    }
}
