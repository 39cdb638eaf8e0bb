/*
 * Represents a switch case label as an equality test between the switch subject and the case
 * value, and reports the Equal operation. Its span is the case expression's span, visiting walks
 * only the case expression, and ToString joins the source text of both sides with ==.
 */
using System;
using PHP.Core.AST;
using PHP.Core;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Framework.AST
{
    public sealed class CaseBranchExpression : Expression, IIntermediateASTElement
    {
        public CaseBranchExpression(Expression caseExpression, Expression switchExpression)
            : base(caseExpression.Span)
        {
            CaseExpression = caseExpression;
            SwitchExpression = switchExpression;
        }

        public Expression CaseExpression { get; private set; }

        public Expression SwitchExpression { get; private set; }

        public override Operations Operation
        {
            get { return Operations.Equal; }
        }

        public override void VisitMe(TreeVisitor visitor)
        {
            CaseExpression.VisitMe(visitor);
        }

        public string ToString(SourceUnit unit)
        {
            return unit.GetSourceCode(SwitchExpression.Span) + "==" + unit.GetSourceCode(CaseExpression.Span);
        }
    }
}
