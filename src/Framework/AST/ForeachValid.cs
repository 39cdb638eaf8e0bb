using System;
using PHP.Core.AST;
using PHP.Core;

namespace PHP.ControlFlow.Framework.AST
{
    /// <summary>
    /// Stands for the loop condition of a foreach: whether the enumerated value has a current element.
    /// It shares the span of the foreach statement.
    /// </summary>
    public sealed class ForeachValid : Expression, IIntermediateASTElement
    {
        public ForeachValid(ForeachStmt foreachStmt)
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
            ((HierarchicalVisitor)visitor).VisitForeachValid(this);
        }

        public string ToString(SourceUnit unit)
        {
            return "key(" + unit.GetSourceCode(Foreach.Enumeree.Span) + ") !== null";
        }
    }
}
