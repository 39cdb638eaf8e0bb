/*
 * Wraps a catch clause's CatchItem as an intermediate AST node so visitors can handle the catch
 * variable on its own; its span and Variable come from the wrapped item.
 */
using System;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Utils;
using PHP.Core;

namespace PHP.ControlFlow.Framework.AST
{
    public sealed class CatchException : LangElement, IIntermediateASTElement
    {
        public CatchException(CatchItem catchItem)
            : base(catchItem.Span)
        {
            this.CatchItem = catchItem;
        }

        /// <summary>
        /// Represents 'catch' item.
        /// </summary>
        public CatchItem CatchItem { get; set; }

        public DirectVarUse Variable { get { return this.CatchItem.Variable; } }

        public string ToString(SourceUnit unit)
        {
            return unit.GetSourceCode(CatchItem.Variable.Span);
        }

        /// <summary>
        /// Casts the visitor to HierarchicalVisitor, so passing any other TreeVisitor throws
        /// InvalidCastException.
        /// </summary>
        public override void VisitMe(TreeVisitor visitor)
        {
            ((HierarchicalVisitor)visitor).VisitCatchException(this);
        }
    }
}
