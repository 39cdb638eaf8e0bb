/*
 * Turns the generic PHIL visit calls into a smaller set of hooks: routine calls, value and
 * reference assignments, constant uses and literals. Subclasses override only these hooks, and
 * each one by default just calls VisitLangElement. Routine and constant facts are looked up
 * through Tables and RoutineContext before a hook runs. Operators and language constructs such as
 * instanceof, isset, empty, concatenation, shell commands and each step of a foreach are modelled
 * as calls to intrinsic functions. So an analysis handles them in VisitRoutineCall, just as it
 * handles real calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;
using PHP.ControlFlow.Framework.AST;

namespace PHP.ControlFlow.Framework.Phil
{
    public class RPhilVisitor:PhilVisitor
    {

        /// <summary>
        /// Both values must be set before any visit, because every resolving helper below reads
        /// them.
        /// </summary>
        public RPhilVisitor(RoutineContext routineCtx, ITypeTables tables)
        {
            this.Tables = tables;
            this.RoutineContext = routineCtx;
        }

        #region state

        /// <summary>
        /// The setter is public so the same visitor can be pointed at another routine, while Tables
        /// stays fixed after construction.
        /// </summary>
        public RoutineContext RoutineContext { get; set; }

        protected ITypeTables Tables { get; private set; }

        #endregion

        #region Clients interface

        /// <summary>
        /// parametersVarUseInfos lines up with parameters by index. For real calls an entry is null
        /// where the argument is not a variable-like construct, so overrides must check each entry
        /// before using it.
        /// </summary>
        protected virtual void VisitRoutineCall(Expression funcCall, IList<ActualParam> parameters, VarLikeConstructInfo[] parametersVarUseInfos, RoutineReference routineRef, VarLikeConstructInfo callVarUseInfo)
        {
            VisitLangElement(funcCall);
        }

        /// <summary>
        /// Wraps the intrinsic's types info and turns its operand expressions into by-value actual
        /// parameters. This lets intrinsics reach the same VisitRoutineCall hook as user calls.
        /// </summary>
        protected virtual void VisitIntrinsicRoutineCall(Expression callAstElement, IRoutineTypesInfo routineInfo, params Expression[] parameters)
        {
            RoutineReference routineReference = new RoutineReference(routineInfo, false);
            VisitRoutineCall(callAstElement, ToActualParams(parameters), GetVarLikeConstructInfos(parameters), routineReference , new FunctionCallVarLikeConstructInfo(routineReference, null));
        }

        /// <summary>
        /// Shared target of value, reference and list() assignments; isRefAssign tells the kinds
        /// apart.
        /// </summary>
        protected virtual void VisitAssignment(Expression assignElement, Expression lvalue, ICanBeAssignedInfo lvalueInfo, Expression rvalue, bool isRefAssign)
        {
            VisitLangElement(assignElement);
        }

        /// <summary>
        /// The element passed on is the assignment expression inside the PHIL node, not the
        /// PhilAssignment itself.
        /// </summary>
        protected virtual void VisitValueAssign(PhilAssignment assign, ICanBeAssignedInfo lValueInfo)
        {
            VisitAssignment(assign.AssignExpression, assign.LValue, lValueInfo, assign.RValue, false);
        }

        protected virtual void VisitRefAssign(RefAssignEx assign, VarLikeConstructInfo lValueInfo)
        {
            VisitAssignment(assign, assign.LValue, lValueInfo, assign.RValue, true);
        }

        protected virtual void VisitConstantUse(Expression astElement, IConstantTypeInfo constantInfo)
        {
            VisitLangElement(astElement);
        }

        protected virtual void VisitLiteral(Literal x, PhpTypeCode typeCode)
        {
            VisitLangElement(x);
        }

        /// <summary>
        /// A list() with no right-hand side produces no assignment visit. Only its first target is
        /// passed as lvalue, which is null for an empty list, while listExInfo covers all targets.
        /// </summary>
        protected override void VisitListEx(ListEx listEx, ListExInfo listExInfo) {
            if (listEx.RValue != null) {
                VisitAssignment(listEx, listEx.LValues.FirstOrDefault(), listExInfo, listEx.RValue, false);    
            }
        }

        #endregion

        #region PHIL visitor

        /// <summary>
        /// The l-value info is read from the annotations on GenericLValue. A subclass that
        /// overrides this method, as ConstantPropagator does, bypasses VisitValueAssign entirely.
        /// </summary>
        protected internal override void VisitAssignment(PhilAssignment x)
        {
            var lValueInfo = PhilAstAnnotations.GetICanBeAssignedTo(x.GenericLValue);
            VisitValueAssign(x, lValueInfo);
        }

        protected override void VisitRefAssignment(RefAssignEx x)
        {
            VisitRefAssign(x, GetVarLikeConstructInfo(x.LValue));
        }

        /// <summary>
        /// Builds an info array parallel to parameters, counting the index by hand because the list
        /// is walked with foreach.
        /// </summary>
        private void AnnotateAndVisitRoutineCall(VarLikeConstructUse call, IList<ActualParam> parameters, RoutineReference routineRef)
        {
            var varLikeConstructInfos = new VarLikeConstructInfo[parameters.Count];

            int actualParamIndex = 0;
            foreach (ActualParam item in parameters) {
                VarLikeConstructUse varLikeUse = item.Expression as VarLikeConstructUse;
                if (varLikeUse != null) {
                    varLikeConstructInfos[actualParamIndex] = GetVarLikeConstructInfo(varLikeUse);
                } else {
                    // Literals and other non-variable arguments get no info.
                    varLikeConstructInfos[actualParamIndex] = null;
                }

                actualParamIndex++;
            }

            VisitRoutineCall(call, parameters, varLikeConstructInfos, routineRef, GetVarLikeConstructInfo(call));


        }

        /// <summary>
        /// The target of an indirect call is not known statically, so it is modelled with the
        /// unknown-routine info.
        /// </summary>
        protected override void VisitIndirectFcnCall(IndirectFcnCall x)
        {
            AnnotateAndVisitRoutineCall(x, x.CallSignature.Parameters, new RoutineReference(UnknownRoutineTypesInfo.Instance, false) );
        }

        protected override void VisitDirectFcnCall(DirectFcnCall x)
        {
            RoutineReference routineRef = Tables.GetRoutineTypesInfo(GetTablesContext(x), x, RoutineContext, false);

            // When the tables cannot resolve the name, a name listed in TypeIntrinsic is still
            // handled as the shared IsTypeXFunction intrinsic. Any other unknown name keeps the
            // unresolved reference.
            if (!routineRef.IsKnownRoutine)
            {
                if (IntrinsicFunctions.TypeIntrinsic.ContainsKey(x.QualifiedName))
                {
                    routineRef = new RoutineReference(IntrinsicFunctions.IsTypeXFunction, false);
                }
            }

            AnnotateAndVisitRoutineCall(x, x.CallSignature.Parameters, routineRef);
        }

        protected override void VisitStaticMtdCall(StaticMtdCall x)
        {
            RoutineReference routineRef = Tables.GetRoutineTypesInfo(GetTablesContext(x), x, RoutineContext, false);

            AnnotateAndVisitRoutineCall(x, x.CallSignature.Parameters, routineRef);
        }

        /// <summary>
        /// A new expression is modelled as a call whose return type is the instantiated class, so
        /// constructor arguments are handled like any call arguments.
        /// </summary>
        protected override void VisitNewEx(NewEx x)
        {

            var classType = GetType(x.ClassNameRef);
            // The routine has no declaration and no declared parameter types; classType is used
            // both as the return type and in the type slot before it.
            var routineTypesInfo = new RoutineTypesInfo(RoutineContext.TypeInfoContext, default(RoutineDecl), classType, EmptyExTypeInfoArray, classType);

            Tables.GetType(x.ClassNameRef, GetSelfType());

            AnnotateAndVisitRoutineCall(x, x.CallSignature.Parameters, new RoutineReference(routineTypesInfo, false));
        }

        /// <summary>
        /// For a class name given indirectly, as in new $cls, the class is unknown, so the result
        /// is a generic object type.
        /// </summary>
        private ExTypeInfo GetType(TypeRef typeRef) {
            var directTypeRef = typeRef as DirectTypeRef;

            if(directTypeRef == null)
                return ExTypeInfo.GetTypeInfo(PhpTypeCode.Object);                        

            var qName = typeRef.GenericQualifiedName.QualifiedName;

            if (qName.IsSelfClassName) {
                // self names exactly the current class, so the include-subclasses flag is dropped.
                return RoutineContext.RoutineTypesInfo.ThisVariableType.RemoveIncludeSubclassesFlag();
            }

            if (qName.IsStaticClassName) {
                // static may resolve to a subclass at run time, so the this-type is kept with its
                // subclass flag.
                return RoutineContext.RoutineTypesInfo.ThisVariableType;
            }

            return RoutineContext.TypeInfoContext.GetTypeInfo(typeRef);
        }

        protected override void VisitInstanceOfEx(InstanceOfEx x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.InstanceOfFunction, x.Expression);
        }

        protected override void VisitIssetEx(IssetEx x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.IsSetFunction, x.VarList.ToArray());
        }

        protected override void VisitConcatEx(ConcatEx x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.ConcatExprFunction, x.Expressions.ToArray());
        }

        protected override void VisitStringLiteralDereferenceEx(StringLiteralDereferenceEx x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.StringLiteralDereferenceFunction, x.StringExpr, x.KeyExpr);
        }

        protected override void VisitShellEx(ShellEx x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.ShellExFunction, x.Command);
        }

        protected override void VisitEmptyEx(EmptyEx x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.EmptyFunction, x.Expression);
        }

        /// <summary>
        /// Each foreach step is one intrinsic call taking the enumerated expression, so hooks see
        /// that expression as the call's argument.
        /// </summary>
        protected internal override void VisitForeachKey(ForeachKey x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.ForeachKeyFunction, x.Foreach.Enumeree);
        }

        protected internal override void VisitForeachCurrent(ForeachCurrent x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.ForeachCurrentFunction, x.Foreach.Enumeree);
        }

        protected internal override void VisitForeachMoveNext(ForeachMoveNext x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.ForeachMoveNextFunction, x.Foreach.Enumeree);
        }

        protected internal override void VisitForeachRewind(ForeachRewind x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.ForeachRewindFunction, x.Foreach.Enumeree);
        }

        protected internal override void VisitForeachValid(ForeachValid x)
        {
            VisitIntrinsicRoutineCall(x, IntrinsicFunctions.ForeachValidFunction, x.Foreach.Enumeree);
        }

        /// <summary>
        /// The constant info comes straight from the tables. ConstantPropagator guards against a
        /// null info, so hooks should do the same.
        /// </summary>
        protected override void VisitConstantUse(ConstantUse x)
        {
            var constantTypeInfo = Tables.GetConstant(GetTablesContext(x), x);

            VisitConstantUse(x, constantTypeInfo);
        }

        protected override void VisitPseudoConstUse(PseudoConstUse x)
        {
            var constantTypeInfo = PseudoConstants.GetConstantTypeInfo(GetTablesContext(x), x.Type);

            VisitConstantUse(x, constantTypeInfo);
        }

        /// <summary>
        /// Sealed so subclasses handle literals only through the typed hook, which already has the
        /// literal's type code.
        /// </summary>
        protected sealed override void VisitLiteral(Literal x)
        {
            VisitLiteral(x, x.GetLiteralTypeCode());
        }
        #endregion

        #region Helper functions

        protected QualifiedName GetSelfType()
        {
            return RoutineContext.GetSelfType();
        }

        protected TablesContext GetTablesContext(LangElement stmt)
        {
            return RoutineContext.GetTablesContext(stmt);
        }

        /// <summary>
        /// Each expression becomes an ActualParam with the expression's own span and the flag set
        /// to false.
        /// </summary>
        private static List<ActualParam> ToActualParams(params Expression[] exprs)
        {
            var result = new List<ActualParam>(exprs.Length);
            foreach (var item in exprs)
                result.Add(new ActualParam(item.Span, item, false));
            return result;
        }

        

        /// <summary>
        /// Unlike AnnotateAndVisitRoutineCall, this asks for info on every expression, not only on
        /// variable-like constructs.
        /// </summary>
        private VarLikeConstructInfo[] GetVarLikeConstructInfos(params Expression[] exprs) {
            var result = new VarLikeConstructInfo[exprs.Length];
            int index = 0;
            foreach (Expression expr in exprs) {
                result[index++] = GetVarLikeConstructInfo(expr);
            }

            return result;
        }

        #endregion

        /// <summary>
        /// One shared empty array serves as the parameter-type list for every modelled constructor
        /// call, so no array is allocated per new expression.
        /// </summary>
        static readonly ExTypeInfo[] EmptyExTypeInfoArray = new ExTypeInfo[0];
    }

}
