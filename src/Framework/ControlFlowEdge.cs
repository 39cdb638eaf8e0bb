using System;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.FlowAnalysis;

namespace PHP.ControlFlow.Framework
{
    /// <summary>
    /// Edge of the <see cref="ControlFlowGraph"/>. An edge with a branch expression is taken when
    /// the expression is true, or when it is false if the edge is negated.
    /// </summary>
    [Serializable]
    public sealed class ControlFlowEdge : IEdge<BasicBlock>
    {
        /// <summary>
        /// Computed on first use.
        /// </summary>
        private bool? expressionCanHaveSideEffects;

        /// <param name="condition">The branch expression, or null for an edge that is always taken.</param>
        public ControlFlowEdge(BasicBlock source, BasicBlock target, Expression condition)
        {
            this.Source = source;
            this.Target = target;
            this.BranchExpression = condition;
        }

        /// <summary>
        /// Creates an edge that is taken when the condition is false.
        /// </summary>
        public static ControlFlowEdge WithNegatedExpression(BasicBlock source, BasicBlock target, Expression condition)
        {
            return new ControlFlowEdge(source, target, condition) { Negation = true };
        }

        public BasicBlock Source { get; private set; }

        public BasicBlock Target { get; private set; }

        /// <summary>
        /// The condition of the branch, null if the edge has none.
        /// </summary>
        public Expression BranchExpression { get; private set; }

        public bool HasBranchExpression
        {
            get { return this.BranchExpression != null; }
        }

        /// <summary>
        /// True if the edge is taken when <see cref="BranchExpression"/> is false.
        /// </summary>
        public bool Negation { get; private set; }

        /// <summary>
        /// True if the edge can never be taken. The order of the graph and the analyses do not
        /// follow it.
        /// </summary>
        public bool IsDeadEdge { get; internal set; }

        /// <summary>
        /// True if evaluating the branch expression may change state, as calls, assignments and
        /// increments do. False for an edge without a branch expression.
        /// </summary>
        public bool ExpressionCanHaveSideEffects
        {
            get
            {
                if (this.expressionCanHaveSideEffects == null)
                {
                    bool result = false;
                    if (this.HasBranchExpression)
                    {
                        var visitor = new SideEffectsVisitor();
                        this.BranchExpression.VisitMe(visitor);
                        result = visitor.HasSideEffects;
                    }

                    this.expressionCanHaveSideEffects = result;
                }

                return this.expressionCanHaveSideEffects.Value;
            }
        }

        /// <summary>
        /// Walks an expression and notes the constructs that can change state.
        /// </summary>
        private sealed class SideEffectsVisitor : HierarchicalVisitor
        {
            public bool HasSideEffects { get; private set; }

            /// <summary>
            /// Every kind of call (functions, methods, static methods) comes here. Only the type
            /// tests that branches narrow by (is_string() and the like) change nothing themselves.
            /// </summary>
            public override void VisitFunctionCall(FunctionCall x)
            {
                var call = x as DirectFcnCall;
                if (call != null && call.IsMemberOf == null && Phil.IntrinsicFunctions.TypeIntrinsic.ContainsKey(call.QualifiedName))
                    base.VisitFunctionCall(x);
                else
                    HasSideEffects = true;
            }

            public override void VisitNewEx(NewEx x)
            {
                HasSideEffects = true;
            }

            /// <summary>
            /// Value and reference assignments, compound ones included, come here.
            /// </summary>
            public override void VisitAssignEx(AssignEx x)
            {
                HasSideEffects = true;
            }

            /// <summary>
            /// A list with a right side is an assignment.
            /// </summary>
            public override void VisitListEx(ListEx x)
            {
                if (x.RValue != null)
                    HasSideEffects = true;
            }

            public override void VisitIncDecEx(IncDecEx x)
            {
                HasSideEffects = true;
            }

            public override void VisitIncludingEx(IncludingEx x)
            {
                HasSideEffects = true;
            }

            public override void VisitEvalEx(EvalEx x)
            {
                HasSideEffects = true;
            }

            public override void VisitShellEx(ShellEx x)
            {
                HasSideEffects = true;
            }

            public override void VisitExitEx(ExitEx x)
            {
                HasSideEffects = true;
            }
        }
    }
}
