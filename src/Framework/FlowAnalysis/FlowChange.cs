using PHP.Core.AST;
using PHP.Core.Text;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Phil;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Represents a flow change caused by an edge in the control flow graph.
    /// </summary>
    public struct FlowChange
    {
        /// <summary>
        /// With the default negated = false, the branch expression applies as written.
        /// </summary>
        public FlowChange(Expression branchExpr, bool negated = false)
            : this()
        {
            // A null branch expression means the edge carries no information about variables.
            BranchingExpression = branchExpr;
            ExpressionNegated = negated;
        }

        /// <summary>
        /// If true, the branch expression is negated in the target edge
        /// of an assert instruction.
        /// </summary>
        public bool ExpressionNegated { get; private set; }

        /// <summary>
        /// Condition <see cref="Expression"/> for false branch.
        /// Null if no information on variables can be inferred.
        /// </summary>
        public Expression BranchingExpression { get; private set; }

        /// <summary>
        /// Returns true if <see cref="BranchingExpression"/> is not null.
        /// </summary>
        public bool HasExpression { get { return BranchingExpression != null; } }
    }
}
