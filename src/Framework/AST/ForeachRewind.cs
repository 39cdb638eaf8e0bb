using System;
using PHP.Core.AST;
using PHP.Core;

namespace PHP.ControlFlow.Framework.AST
{
    /// <summary>
    /// Stands for the start of a foreach loop, which resets the enumerated value to its first element.
    /// It is placed in the block before the loop.
    /// It shares the span of the foreach statement.
    /// </summary>
    public sealed class ForeachRewind : Expression, IIntermediateASTElement
    {
        public ForeachRewind(ForeachStmt foreachStmt)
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
            ((HierarchicalVisitor)visitor).VisitForeachRewind(this);
        }

        public string ToString(SourceUnit unit)
        {
            return "reset(" + unit.GetSourceCode(Foreach.Enumeree.Span) + ")";
        }
    }
}
