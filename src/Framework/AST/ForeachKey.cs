using System;
using PHP.Core.AST;
using PHP.Core;

namespace PHP.ControlFlow.Framework.AST
{
    /// <summary>
    /// Stands for fetching the current key of a foreach loop into its key variable. It exists only for
    /// loops with a key.
    /// It shares the span of the foreach statement.
    /// </summary>
    public sealed class ForeachKey : Expression, IIntermediateASTElement
    {
        public ForeachKey(ForeachStmt foreachStmt)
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
            ((HierarchicalVisitor)visitor).VisitForeachKey(this);
        }

        /// <summary>
        /// Prints the assignment to the key variable that the element stands for.
        /// </summary>
        public string ToString(SourceUnit unit)
        {
            return unit.GetSourceCode(Foreach.KeyVariable.Variable.Span) + " = key(" + unit.GetSourceCode(Foreach.Enumeree.Span) + ")";
        }
    }
}
