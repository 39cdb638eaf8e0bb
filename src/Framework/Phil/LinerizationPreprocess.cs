/*
 * Annotates a PHP syntax tree in one pass before linearisation, storing extra facts on nodes
 * through their Properties bag under two private keys. A shared PreprocessVisitor starts at
 * Preprocess and tags variable-like uses with a VarUseContext flag set that says how each is used:
 * assigned, written through an array index, passed as an argument, written as a foreach target, or
 * read as the operand of an intrinsic construct. It also moves the IsMemberOf target of an item
 * chain onto the chain's innermost base. Later stages read these facts back through the Get
 * extension methods, which return defaults when nothing was stored.
 */
namespace PHP.ControlFlow.Framework.Phil {
    using System;
    using System.Collections.Generic;
    using PHP.Core.AST;
    using PHP.Core;
    using PHP.ControlFlow.Framework.Utils;
    using PHP.ControlFlow.Framework.Tables;
    using PHP.ControlFlow.Framework.AST;
    using PHP.ControlFlow.Framework.TypeAnalysis;
    using PHP.ControlFlow.Framework;

    internal static class LinerizationPreprocess {

        /// <summary>
        /// The visitor keeps no fields of its own, so one static instance serves every Preprocess
        /// call.
        /// </summary>
        private static readonly PreprocessVisitor visitor = new PreprocessVisitor();
        /// <summary>
        /// Plain object instances serve as property keys; since they are private, only this class
        /// can read or overwrite these entries.
        /// </summary>
        private static readonly object isMemberOfKey = new object();
        private static readonly object varUseContextKey = new object();

        /// <summary>
        /// Preprocesses a LangElement for subsequent Linerisation.
        /// This could fail miserably if you did not supply a valid element.
        /// </summary>
        internal static void Preprocess(LangElement element) {
            element.VisitMe(LinerizationPreprocess.visitor);
        }

        /// <summary>
        /// Returns an IsMemberOf Expression that was previously set using SetIsMemberOf.
        /// </summary>
        internal static Expression GetIsMemberOf(this VariableUse varUse)
        {
            // An IsMemberOf set on the node itself takes precedence over one stored through
            // SetIsMemberOf.
            if (varUse.IsMemberOf != null)
            {
                return varUse.IsMemberOf;
            }
            else
            {
                return (Expression)varUse.Properties.GetProperty(LinerizationPreprocess.isMemberOfKey);
            }
        }

        /// <summary>
        /// Sets the IsMemberOf of the VariableUse to expr.
        /// </summary>
        internal static void SetIsMemberOf(this VariableUse varUse, Expression expr)
        {
            varUse.Properties.SetProperty(LinerizationPreprocess.isMemberOfKey, expr);
        }

        /// <summary>
        /// Gets the <see cref="VarUseContext"/> of varUse if set before.
        /// <seealso cref="LinerizationInfo"/>.
        /// Returns <see cref="VarUseContextType.None"/> context if not set before.
        /// </summary>
        internal static VarUseContext GetVarUseContext(this VarLikeConstructUse varUse)
        {
            object data = varUse.Properties.GetProperty(LinerizationPreprocess.varUseContextKey);
            // An unset context comes back as a fresh None value rather than null, so callers can
            // read Type and OR flags into it without a null check.
            if (data == null)
            {
                return new VarUseContext(VarUseContextType.None);
            }
            else
            {
                return (VarUseContext)data;
            }
        }

        /// <summary>
        /// Sets the <see cref="VarUseContext"/> of varUse.
        /// If you pass new VarUseContext(VarUseContextType.None) you can
        /// make no change to the properties.
        /// </summary>
        internal static void SetVarUseContext(this VarLikeConstructUse varUse, VarUseContext value)
        {
            // A None value is skipped rather than stored, so it never erases a context set
            // earlier; any other value replaces the stored one outright and is not merged with it.
            if (value.Type == VarUseContextType.None)
            {
                return;
            }
            varUse.Properties.SetProperty(LinerizationPreprocess.varUseContextKey, value);
        }

        /// <summary>
        /// Each override tags the operands it cares about and then continues the walk, either
        /// through the base visit or by visiting children itself. A later SetVarUseContext on the
        /// same node replaces the earlier context unless it reads and ORs it in, as
        /// VisitArrayExRefItem does.
        /// </summary>
        private class PreprocessVisitor : HierarchicalVisitor
        {
            public override void VisitActualParam(ActualParam x)
            {
                // Only an argument that is itself variable-like is tagged; a compound argument is
                // left as is, though its operands may be tagged by other overrides.
                VarLikeConstructUse varUse = x.Expression as VarLikeConstructUse;
                if (varUse != null)
                {
                    varUse.SetVarUseContext(new VarUseContext(VarUseContextType.ActualParameter));
                }
                base.VisitActualParam(x);
            }

            public override void VisitAssignEx(AssignEx x)
            {
                // The whole left side is marked LValue. For $a[1][2] = $v, the loop below then
                // follows the Array links and marks $a[1] and finally $a as ArrayLValue, because
                // writing an element also writes the array that holds it.
                x.LValue.SetVarUseContext(new VarUseContext(VarUseContextType.LValue));
                ItemUse itemUse = x.LValue as ItemUse;
                if (itemUse != null)
                {
                    Expression currentVarUseCandidate = itemUse.Array;
                    itemUse = itemUse.Array as ItemUse;
                    while (itemUse != null)
                    {
                        itemUse.SetVarUseContext(new VarUseContext(VarUseContextType.ArrayLValue));
                        currentVarUseCandidate = itemUse.Array;
                        itemUse = itemUse.Array as ItemUse;
                    }
                    // If the innermost base is not variable-like, nothing more is tagged.
                    if (currentVarUseCandidate is VarLikeConstructUse)
                    {
                        ((VarLikeConstructUse)currentVarUseCandidate).SetVarUseContext(new VarUseContext(VarUseContextType.ArrayLValue));
                    }
                }

                base.VisitAssignEx(x);
            }

            public override void VisitListEx(ListEx x)
            {
                // The targets are walked by hand instead of through the base visit, so that each
                // one can be marked LValue first; null entries are empty slots such as list(, $b).
                foreach (Expression varUseCandidate in x.LValues)
                {
                    if (varUseCandidate != null)
                    {
                        VarLikeConstructUse varUse = varUseCandidate as VarLikeConstructUse;
                        if (varUse != null)
                        {
                            varUse.SetVarUseContext(new VarUseContext(VarUseContextType.LValue));
                            varUse.VisitMe(this);
                        }
                        else
                        {
                            // Nested lists recurse through VisitListEx, so list($a, list($b))
                            // marks both $a and $b as LValue.
                            ListEx nestedList = varUseCandidate as ListEx;
                            if (nestedList != null)
                            {
                                nestedList.VisitMe(this);
                            }
                        }
                    }
                }
                // The right-hand side is visited after the targets and gets no context here.
                if(x.RValue != null)
                    x.RValue.VisitMe(this);
            }

            public override void VisitItemUse(ItemUse x)
            {
                // An item use without a member-of target is visited normally.
                if (x.IsMemberOf == null)
                {
                    base.VisitItemUse(x);
                    return;
                }
                // Visits the object expression and every index along the chain, then stores the
                // object expression on the innermost base through SetIsMemberOf, so that
                // GetIsMemberOf on that base finds it. The cast requires that base to be a
                // VariableUse.
                x.IsMemberOf.VisitMe(this);
                Expression currentItemUse = x;
                ItemUse nextItemUse = x;
                while (nextItemUse != null)
                {
                    if (nextItemUse.Index != null)
                    {
                        nextItemUse.Index.VisitMe(this);
                    }
                    currentItemUse = nextItemUse.Array;
                    nextItemUse = currentItemUse as ItemUse;
                }
                ((VariableUse)currentItemUse).SetIsMemberOf(x.IsMemberOf);
            }

            public override void VisitArrayExRefItem(RefItem x)
            {
                // Does not overshadow context
                base.VisitArrayExRefItem(x);
                // The base visit runs first. The existing context, or None if none was set, then
                // gets ArrayRefItem ORed in, so LValue becomes LValue | ArrayRefItem.
                VarUseContext currentContext = x.RefToGet.GetVarUseContext();
                x.RefToGet.SetVarUseContext(new VarUseContext(currentContext.Type | VarUseContextType.ArrayRefItem));
            }

            public override void VisitForeachRewind(ForeachRewind x)
            {
                // This replaces the base visit. The key and value targets are marked as assigned
                // by the loop, together with ForeachKey or ForeachVariable, and each is visited
                // after it is tagged.
                if (x.Foreach.KeyVariable != null)
                {
                    x.Foreach.KeyVariable.Variable.SetVarUseContext(new VarUseContext(VarUseContextType.LValue | VarUseContextType.ForeachKey));
                    x.Foreach.KeyVariable.Variable.VisitMe(this);
                }
                // A list(...) value target gets its contexts from VisitListEx; otherwise the
                // single variable is tagged here.
                if (x.Foreach.ValueVariable.List != null)
                {
                    x.Foreach.ValueVariable.List.VisitMe(this);
                }
                else
                {
                    x.Foreach.ValueVariable.Variable.SetVarUseContext(new VarUseContext(VarUseContextType.LValue | VarUseContextType.ForeachVariable));
                    x.Foreach.ValueVariable.Variable.VisitMe(this);
                }
                // The enumerated expression is tagged as an intrinsic-function argument before it
                // is visited.
                this.AnnotateWithIntrinsicFuncActualParameter(x.Foreach.Enumeree);
                x.Foreach.Enumeree.VisitMe(this);
            }

            public override void VisitInstanceOfEx(InstanceOfEx x)
            {
                // is_a calls __autoload & generates errors - we must add this to the control flow graph
                this.AnnotateWithIntrinsicFuncActualParameter(x.Expression);
                base.VisitInstanceOfEx(x);
            }

            public override void VisitConcatEx(ConcatEx x)
            {
                // implicit conversion - calls __autoload & generates errors
                this.AnnotateWithIntrinsicFuncActualParameter(x.Expressions);
                base.VisitConcatEx(x);
            }

            public override void VisitIssetEx(IssetEx x)
            {
                // isset may call __isset, not important
                this.AnnotateWithIntrinsicFuncActualParameter(x.VarList);
                base.VisitIssetEx(x);
            }

            public override void VisitEmptyEx(EmptyEx x)
            {
                // empty may call __empty, isset or __isset, not important
                this.AnnotateWithIntrinsicFuncActualParameter(x.Expression);
                base.VisitEmptyEx(x);
            }

            public override void VisitStringLiteralDereferenceEx(StringLiteralDereferenceEx x)
            {
                // this may result in implicit cast (__autoload)
                this.AnnotateWithIntrinsicFuncActualParameter(x.KeyExpr);
                base.VisitStringLiteralDereferenceEx(x);
            }

            public override void VisitShellEx(ShellEx x)
            {
                // invoke to evaluate command
                this.AnnotateWithIntrinsicFuncActualParameter(x.Command);
                base.VisitShellEx(x);
            }

            /// <summary>
            /// Used for expressions used by instance-of, concat, isset, empty, dereference and is_a,
            /// which may invoke __autoload.
            /// </summary>
            private void AnnotateWithIntrinsicFuncActualParameter(IEnumerable<Expression> exprs)
            {
                // Each element goes through the single-expression overload, which ignores null
                // entries.
                foreach (var expr in exprs)
                {
                    this.AnnotateWithIntrinsicFuncActualParameter(expr);
                }
            }

            private void AnnotateWithIntrinsicFuncActualParameter(Expression e)
            {
                if (e == null)
                {
                    return;
                }
                // Only an expression that is directly variable-like is tagged, with
                // ActualParameter and IntrinsicFuncActualParameter together. Nested operands are
                // tagged only if another override reaches them.
                VarLikeConstructUse varUse = e as VarLikeConstructUse;
                if (varUse != null)
                {
                    varUse.SetVarUseContext(new VarUseContext(VarUseContextType.ActualParameter |
                            VarUseContextType.IntrinsicFuncActualParameter));
                }
            }
        }
    }
}
