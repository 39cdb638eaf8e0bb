/*
 * Narrows the types of PHP variables along a control-flow edge whose condition is a branch
 * expression, and reports whether that edge can still be taken. Process stores the edge's data
 * flow, and Visit dispatches on the shape of the expression. Conjunctions, and negated
 * disjunctions by De Morgan's law, recurse into both sides, and logical negation flips the flag.
 * Identity, instanceof, isset and calls found in the type-intrinsic table each rewrite the type of
 * every variable their operand must reference. A false result means some narrowed type came out
 * uninitialized; true means the edge is feasible or nothing could be learned. With
 * ignoreTypeHintFlag set, a type that only came from a type hint is never allowed to make an edge
 * infeasible.
 */
using PHP.Core.AST;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    public class FastTypesBranchEvaluator
    {
        /// <summary>
        /// Supplies the type-info context, the self type for interface lookups, and the statement
        /// context used to resolve variables.
        /// </summary>
        RoutineContext routineContext;
        /// <summary>
        /// When true, HandleTypeHints and the early returns below keep hint-derived types from
        /// proving an edge infeasible.
        /// </summary>
        bool ignoreTypeHintFlag;

        public FastTypesBranchEvaluator(RoutineContext routineContext, ITypeTables tables, bool ignoreTypeHintFlag = true)
        {
            this.Tables = tables;
            this.routineContext = routineContext;
            this.ignoreTypeHintFlag = ignoreTypeHintFlag;
        }

        /// <summary>
        /// Replaced on every Process call and read by every visitor and by GetStatementContext, so
        /// nothing here may run before Process.
        /// </summary>
        ITypesDataFlow DataFlow
        {
            get;
            set;
        }

        TypeInfoContext TypeInfoCtx
        {
            get
            {
                return routineContext.TypeInfoContext;
            }
        }

        ITypeTables Tables
        {
            get;
            set;
        }

        public bool Process(ITypesDataFlow dataFlow, ControlFlowEdge edge)
        {
            // Returning true keeps the edge feasible and leaves the flow untouched, so an
            // expression that could change state is never assumed to hold.
            if (edge.ExpressionCanHaveSideEffects) return true; // give up if the expr can have side effects

            DataFlow = dataFlow;
            // Negation tells whether this edge is taken when the expression is false, so it
            // becomes the starting negation flag.
            return Visit(edge.Negation, edge.BranchExpression);
        }

        private bool Visit(bool negated, Expression x)
        {
            var binEx = x as BinaryEx;
            var unEx = x as UnaryEx;
            // A non-negated conjunction needs both sides to hold, so each side narrows the same
            // flow in turn.
            if (!negated && binEx != null && x.Operation == Operations.And)
            {
                return VisitAnd(false, binEx);
            }
            else if (negated && binEx != null && x.Operation == Operations.Or)
            {
                return VisitAnd(true, binEx);
            }
            else if (binEx != null && x.Operation == Operations.Identical)
            {
                return VisitIdentity(negated, binEx);
            }
            else if (x is InstanceOfEx)
            {
                return VisitInstanceOf(negated, (InstanceOfEx)x);
            }
            else if (x is IssetEx)
            {
                return VisitIsset(negated, (IssetEx)x);
            }
            else if (x is DirectFcnCall)
            {
                return VisitDirectFcnCall(negated, (DirectFcnCall)x);
            }
            // Negation is peeled off and the inner expression is visited with the flag flipped, so
            // !!x acts like x.
            if (unEx != null && x.Operation == Operations.LogicNegation)
            {
                return Visit(!negated, unEx.Expr);
            }
            // Any other expression gives no narrowing and counts as feasible.
            return true;
        }

        private bool VisitAnd(bool negated, BinaryEx @and)
        {
            // The && short-circuits: once the left side proves the edge infeasible, the right side
            // is not visited, but the left side's narrowing stays in the flow.
            return Visit(negated, @and.LeftExpr) && Visit(negated, @and.RightExpr);
        }

        private bool VisitInstanceOf(bool negated, InstanceOfEx x)
        {
            var tref = x.ClassNameRef as DirectTypeRef;
            // Only a class named directly and a variable-like operand can be narrowed; array
            // elements are skipped because they do not map to a variable slot.
            if (tref == null) return true;

            var use = x.Expression as VarLikeConstructUse;
            if (use == null) return true;

            var varLikeConstruct = use.GetVarLikeConstructInfo();
            if (varLikeConstruct is ArrayAccessUseInfo) return true;
            foreach (var idx in varLikeConstruct.GetMustReferenceVars(GetStatementContext(), false))
            {
                var typeInfo = DataFlow.GetTypeInfo(idx, false);
                // A known, finite object type that includes subclasses is left alone when tested
                // against an interface, since the class set cannot show which of those classes
                // implement it.
                if (!typeInfo.IsAnyType && typeInfo.IsObject && !typeInfo.IsAnyObject)
                {
                    if (typeInfo.IncludesSubclasses && Tables.GetType(tref, routineContext.GetSelfType()).IsInterface) continue;
                }
                
                var newTypeInfo = negated ? HandleNotInstanceOf(tref, typeInfo) : HandleInstanceOf(tref, typeInfo);
                
                DataFlow.SetTypeInfo(idx, newTypeInfo);
                // An uninitialized result makes the edge infeasible, and any later variables in
                // the loop keep their old types.
                if (newTypeInfo.IsUninitialized)
                {
                    return false;
                }
            }
            return true;
        }

        private ExTypeInfo HandleNotInstanceOf(DirectTypeRef typeRef, ExTypeInfo typeInfo)
        {
            // On the false branch the tested class and its subclasses are removed; an empty result
            // from a hinted type is widened by HandleTypeHints.
            var newTypeInfo = typeInfo.RemoveSubclasses(typeRef, TypeInfoCtx, Tables);
            return HandleTypeHints(typeInfo, newTypeInfo);
        }

        private ExTypeInfo HandleInstanceOf(DirectTypeRef typeRef, ExTypeInfo typeInfo)
        {
            var subClasses = ExTypeInfo.GetSubclasses(typeRef, TypeInfoCtx, Tables);
            // With no type known yet, the variable simply becomes the tested class and its
            // subclasses, without the type-hint adjustment.
            if (typeInfo.IsUninitialized) return subClasses;

            var newTypeInfo = typeInfo.Intersection(subClasses, TypeInfoCtx, Tables);
            return HandleTypeHints(typeInfo, newTypeInfo);
        }

        private bool VisitIsset(bool negated, IssetEx x)
        {
            bool toReturn = true;
            // Each listed variable is narrowed; &= does not short-circuit, so every variable is
            // updated even after one has proved the edge infeasible.
            foreach (var varUse in x.VarList)
            {
                var varLikeConstruct = varUse.GetVarLikeConstructInfo();
                if (varLikeConstruct is ArrayAccessUseInfo) continue;

                foreach (var idx in varLikeConstruct.GetMustReferenceVars(GetStatementContext(), false))
                {
                    toReturn &= HandleIsset(negated, idx);
                }
            }
            return toReturn;
        }

        private bool HandleIsset(bool negated, int idx)
        {
            // On the !isset branch the variable is reset to the default type, and the edge is
            // feasible only if the old type could be unknown, any type or include Null. For
            // example, a variable known to be an int gives false.
            if (negated)
            {
                var ti = DataFlow.GetTypeInfo(idx, false);
                DataFlow.SetTypeInfo(idx, default(ExTypeInfo));
                // A hint-only type is not trusted to exclude null, so the edge stays feasible.
                if (ignoreTypeHintFlag && ti.IsTypeHint && !ti.IsAnyType)
                {
                    return true;
                }
                return ti.IsAnyType || ti.IsUninitialized || ti.HasTypeCode(PhpTypeCode.Null);
            }
            else
            {
                var ti2 = DataFlow.GetTypeInfo(idx, false);
                // On the isset branch an uninitialized variable becomes AnyType and the edge is
                // reported infeasible; otherwise Null is removed from its type.
                if (ti2.IsUninitialized)
                {
                    DataFlow.SetTypeInfo(idx, ExTypeInfo.AnyType);
                }
                else
                {
                    DataFlow.SetTypeInfo(idx, ti2.RemoveTypeCode(PhpTypeCode.Null));
                }
                if (ti2.IsUninitialized) return false;
                
                // When IsOfType reports Null, removing Null leaves nothing and the edge cannot be
                // taken.
                if (ti2.IsOfType(PhpTypeCode.Null)) return false;
                return true;                
            }
        }

        private bool VisitDirectFcnCall(bool negated, DirectFcnCall x)
        {
            // Only the first argument is examined, and only when it is variable-like; the
            // intrinsic table maps a function name to the type that function tests for.
            var use = x.CallSignature.Parameters[0].Expression as VarLikeConstructUse;
            if (use == null) return true;
            ExTypeInfo info;
            if (IntrinsicFunctions.TypeIntrinsic.TryGetValue(x.QualifiedName, out info))
            {
                var varLikeConstruct = use.GetVarLikeConstructInfo();
                if (varLikeConstruct is ArrayAccessUseInfo) return true;
                foreach (var idx in varLikeConstruct.GetMustReferenceVars(GetStatementContext(), false))
                {
                    var original = DataFlow.GetTypeInfo(idx, false);
                    if (negated)
                    {
                        // When the branch is negated, unknown or any-type variables teach nothing;
                        // otherwise the tested type is subtracted. A hint-only type ends the whole
                        // loop with true, before the later variables are visited.
                        if (original.IsUninitialized || original.IsAnyType) continue;

                        var tinf = HandleTypeHints(original, original.Difference(info));
                        DataFlow.SetTypeInfo(idx, tinf);
                        if (original.IsTypeHint && ignoreTypeHintFlag) return true;
                        if (tinf.IsUninitialized) return false;
                    }
                    else
                    {
                        // When the branch is not negated, the variable is set to the tested type
                        // only if its old type was unknown, any type or a superset of it.
                        // Feasibility is decided by the intersection of the old and tested types.
                        if (original.IsUninitialized ||
                                original.IsAnyType ||
                                original.IsSuperset(info, TypeInfoCtx, Tables))
                        {
                            DataFlow.SetTypeInfo(idx, info);
                            if (!original.IsAnyType && original.IsTypeHint && ignoreTypeHintFlag) return true;
                            if (info.Intersection(original, TypeInfoCtx, Tables).IsUninitialized) return false;
                        }
                    }
                }
            }
            return true;
        }

        private bool VisitIdentity(bool negated, BinaryEx x)
        {
            // A negated identity (the !== branch) gives no narrowing.
            if (negated) return true; 

            var leftVar = x.LeftExpr as VarLikeConstructUse;
            var rightVar = x.RightExpr as VarLikeConstructUse;
            if (leftVar == null && rightVar == null) return true;
            // Both sides take the intersection of their current types, so $a === null with $a
            // typed int|null narrows $a to null; an empty intersection means the edge is
            // infeasible unless a hint is involved.
            var leftTypeInfo = x.LeftExpr.GetTypeInfo();
            var rightTypeInfo = x.RightExpr.GetTypeInfo();

            var intersection = leftTypeInfo.Intersection(rightTypeInfo, TypeInfoCtx, Tables);
            if (leftVar != null)
            {
                SetTypeInfo(leftVar, HandleTypeHints(leftTypeInfo, intersection));
            }
            if (rightVar != null)
            {
                SetTypeInfo(rightVar, HandleTypeHints(rightTypeInfo, intersection));
            }
            bool leftTypeHint = !leftTypeInfo.IsUninitialized && !leftTypeInfo.IsAnyType && leftTypeInfo.IsTypeHint;
            bool rightTypeHint = !rightTypeInfo.IsUninitialized && !rightTypeInfo.IsAnyType && rightTypeInfo.IsTypeHint;

            if (ignoreTypeHintFlag && (leftTypeHint || rightTypeHint)) return true;
            return !intersection.IsUninitialized;
        }

        /// <summary>
        /// Turns an empty result into AnyType when the original was a real type hint. For example,
        /// a parameter hinted as Foo tested with !($x instanceof Foo) would otherwise become
        /// uninitialized and kill the edge.
        /// </summary>
        private ExTypeInfo HandleTypeHints(ExTypeInfo original, ExTypeInfo newTypeInfo)
        {
            if (!ignoreTypeHintFlag) return newTypeInfo;
            if (newTypeInfo.IsUninitialized && 
                  !original.IsUninitialized &&
                  !original.IsAnyType && 
                  original.IsTypeHint)
            {
                return ExTypeInfo.AnyType;
            }
            return newTypeInfo;
        }

        /// <summary>
        /// Writes the same type to every variable the construct must reference; null and
        /// array-access constructs are ignored.
        /// </summary>
        private void SetTypeInfo(VarLikeConstructUse x, ExTypeInfo typeInfo)
        {
            if (x == null) return;
            var varLikeConstruct = x.GetVarLikeConstructInfo();
            if (varLikeConstruct is ArrayAccessUseInfo) return;
            foreach (var idx in varLikeConstruct.GetMustReferenceVars(GetStatementContext(), false))
            {
                DataFlow.SetTypeInfo(idx, typeInfo);
            }
        }

        /// <summary>
        /// A fresh context is built on each call so that it reflects the current DataFlow.
        /// </summary>
        private StatementContext GetStatementContext()
        {
            return new StatementContext(routineContext, Tables, DataFlow);
        }
    }
}
