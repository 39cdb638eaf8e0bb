namespace PHP.ControlFlow.Framework.Phil {
    using System;
    using System.Diagnostics;
    using System.Linq;
    using PHP.Core.AST;
    using PHP.Core;
    using PHP.Core.Text;

    /// <summary>
    /// Synthetic linearisation nodes carry an empty span because they have no source text.
    /// </summary>
    public abstract class PhilElement : LangElement {
        /// <summary>
        /// Implements the visit-aspect in the VisitorPattern
        /// To accept a PhilVisitor is python-speak for: I do have subelements
        /// </summary>
        /// <param name="visitor">the visitor that dives into the Acceptor</param>
        abstract public void VisitMe(PhilVisitor visitor);

        public PhilElement()
            : base(default(Span)) {
        }

        /// <summary>
        /// Prints the code that this element represents.
        /// </summary>
        public virtual string ToString(SourceUnit unit) {
            return this.ToString();
        }

        public override void VisitMe(TreeVisitor visitor) {
            // They derive from LangElement only so they can sit among AST nodes; they must be
            // visited by a PhilVisitor.
            throw new NotImplementedException("PhilElements should not be visited be a TreeVisitor. Use PhilVisitor instead. PhilElements inherit from LangElement, because of some technical reasons.");
        }
    }

    /// <summary>
    /// A Conditional is a PhilElement introduced by three subelements
    /// ConditionExpr? TrueExpr : FalseExpr.
    /// </summary>
    public sealed class PhilConditional : PhilElement {
        
        /// <summary>
        /// Constructs a PhilConditional from a ConditionalEx.
        /// </summary>
        /// <param name="ex">A (possibly empty, possibly nested) Conditonal</param>
        public PhilConditional(ConditionalEx ex)
            : this(ex.CondExpr,
                new PhilConditionalBranch(ex.TrueExpr),
                new PhilConditionalBranch(ex.FalseExpr),
                ex) {}

        /// <summary>
        /// Constructs a PhilConditional from its parts.
        /// </summary>
        public PhilConditional(Expression condition,
            PhilConditionalBranch trueExpr, PhilConditionalBranch falseExpr,
            Expression resultExpr = null) {
                // ResultExpression stays null when the conditional is built from parts rather than
                // from a ConditionalEx.
                Condition = condition;
                ResultExpression = resultExpr;
                TrueExpr = trueExpr;
                FalseExpr = falseExpr;
        }

        public Expression Condition { get; private set; }
        public PhilConditionalBranch TrueExpr { get; private set; }
        public PhilConditionalBranch FalseExpr { get; private set; }
        public Expression ResultExpression { get; private set; }

        public override void VisitMe(PhilVisitor visitor) {
            visitor.VisitConditional(this);
        }
    }

    /// <summary>
    /// Represents a point where one or more possible execution paths "plug back in"
    /// after they have been diverted by a Conditional
    /// (like a Flow-Join(in the analysis sense), if you like)
    /// You do NOT get an Exit-node AND a PlugIn-node if you Conditional
    /// contains a return statement, like:
    /// $x = 5 ? "5" : "not five";
    /// It is only for statements like:
    /// $x = 5 ? ($x + 5) : $y++;
    /// Which have to "plug back into" the Linearisation after having been
    /// "bifurcated"
    /// </summary>
    public sealed class PhilConditionalJoinPoint : PhilElement {
        /// <summary>
        /// We have one corresponding Conditional
        /// </summary>
        public PhilConditional Conditional { get; private set; }

        public PhilConditionalJoinPoint(PhilConditional conditional) {
            Conditional = conditional;
        }

        public override void VisitMe(PhilVisitor visitor) {
            visitor.VisitConditionalJoinPoint(this);
        }
    }

    public sealed class PhilConditionalBranch : PhilElement {
        public LangElement Element { get; private set; }
        /// <summary>
        /// Slot where the analysis stores its own per-branch flow state; its type is not fixed
        /// here.
        /// </summary>
        public Object DataFlow { get; set; }

        public PhilConditionalBranch(LangElement e) {
            Element = e;
        }

        public override void VisitMe(PhilVisitor visitor) {
            visitor.VisitConditionalBranchStart(this);
        }
    }
}
