/*
 * Wraps each assignment form of the linearised program in one shape, exposing its target and the
 * expression whose value is assigned, so a PhilVisitor handles all of them in VisitAssignment. The
 * subclasses cover plain and compound assignment, increment and decrement, and the key and value
 * writes of a foreach loop. Each one reads its parts from the wrapped node on every access.
 */
namespace PHP.ControlFlow.Framework.Phil {
    using System.Collections.Generic;
    using PHP.Core.AST;
    using PHP.Core;
    using PHP.ControlFlow.Framework.TypeAnalysis;
    using PHP.ControlFlow.Framework.Tables;
    using PHP.ControlFlow.Framework.AST;

    public abstract class PhilAssignment : PhilElement
    {
        public PhilAssignment(Expression assign)
        {
            this.AssignExpression = assign;
        }
        /// <summary>
        /// This is the wrapped node; each subclass casts it back to the type its constructor
        /// accepted.
        /// </summary>
        public Expression AssignExpression { get; private set; }

        public abstract VariableUse LValue { get; }
        /// <summary>
        /// Only foreach value assignments override this; for every other form it is null and
        /// GenericLValue falls back to LValue.
        /// </summary>
        public virtual ListEx LValueList { get { return null; } }
        /// <summary>
        /// Returns the list target when there is one, otherwise the single variable.
        /// </summary>
        public Expression GenericLValue { get { return this.LValueList ?? (Expression)this.LValue; } }
        public abstract Expression RValue { get; }

        public override void VisitMe(PhilVisitor visitor)
        {
            visitor.VisitAssignment(this);
        }
    }

    public sealed class ValueAssignPhilAssignment : PhilAssignment
    {
        public ValueAssignPhilAssignment(ValueAssignEx assignEx)
            : base(assignEx)
        { }

        public override VariableUse LValue
        {
            get { return ((ValueAssignEx)this.AssignExpression).LValue; }
        }

        public override Expression RValue
        {
            // A compound assignment such as .= yields itself as the assigned value, since the
            // binary operation it implies computes the new value, as for inc/dec.
            get
            {
                var assignEx = (ValueAssignEx)this.AssignExpression;
                // AssignToNoAssign maps an assignment operator to its binary operation; a null
                // result marks a plain assignment, whose right side is returned directly.
                return assignEx.Operation.AssignToNoAssign() == null ? assignEx.RValue : assignEx;
            }
        }
    }

    public sealed class IncDecPhilAssignment : PhilAssignment
    {
        public IncDecPhilAssignment(IncDecEx incDecEx)
            : base(incDecEx)
        { }

        public override VariableUse LValue
        {
            get { return ((IncDecEx)this.AssignExpression).Variable; }
        }

        public override Expression RValue
        {
            // The IncDecEx node itself stands for the new value.
            get { return this.AssignExpression; }
        }
    }

    /// <summary>
    /// value-assignment performed by foreach ($x as $y)
    /// </summary>
    public sealed class ForeachCurrentAssignment : PhilAssignment
    {
        private ForeachCurrent foreachCurrent;

        public ForeachCurrentAssignment(ForeachCurrent foreachCurrent)
            : base(foreachCurrent)
        {
            this.foreachCurrent = foreachCurrent;
        }

        public override VariableUse LValue
        {
            // For foreach ($x as list($a, $b)), the list is held in LValueList; GenericLValue
            // picks whichever of the two is set.
            get { return foreachCurrent.Foreach.ValueVariable.Variable; }
        }
        
        public override ListEx LValueList
	    {
            get { return foreachCurrent.Foreach.ValueVariable.List; }
	    }

        public override Expression RValue
        {
            // The ForeachCurrent node stands for the element the loop fetches on each iteration.
            get { return foreachCurrent; }
        }
    }

    /// <summary>
    /// key-assignment performed by foreach ($x as $y => $z)
    /// </summary>
    public sealed class ForeachKeyAssignment : PhilAssignment
    {
        ForeachKey foreachKey;

        public ForeachKeyAssignment(ForeachKey foreachKey)
            : base(foreachKey)
        {
            this.foreachKey = foreachKey;
        }

        public override VariableUse LValue
        {
            get { return foreachKey.Foreach.KeyVariable.Variable; }
        }

        public override Expression RValue
        {
            // The ForeachKey node stands for the key the loop fetches on each iteration.
            get { return foreachKey; }
        }
    }
}
