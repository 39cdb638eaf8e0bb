/*
 * Walks the statements and expressions of one routine, stores an ExTypeInfo on each expression and
 * updates DataFlow, the per-variable type state carried forward through the walk. Restart must run
 * before any visit, because the constructor stores only Settings and leaves DataFlow and the copy
 * factory null. Expression types are built bottom-up from types already stored on child nodes,
 * often through TypesHelper. Constructs whose effects cannot be followed, such as evaluated code,
 * unsetting non-local variables or routine calls, reset the affected variables to AnyType or kill
 * the whole state.
 */
using System;
using System.Collections.Generic;
using PHP.Core.AST;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.Utils;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    /// <summary>
    /// Propagates dataflow information through PhilBlocks. The information is types of values of variables and expressions.
    /// </summary>
    public class PhilTypesEvaluator : RPhilVisitor
    {
        /// <summary>
        /// Dataflow being propagated.
        /// </summary>
        public ITypesDataFlow DataFlow { get; private set; }
        
        /// <summary>
        /// Analysis settings.
        /// </summary>
        public TypeAnalysisSettings Settings { get; private set; }

        /// <summary>
        /// Data flow factory method.
        /// </summary>
        private Func<ITypesDataFlow> dataFlowFactory;

        public PhilTypesEvaluator(RoutineContext routineContext, ITypeTables tables, TypeAnalysisSettings settings)
            : base(routineContext, tables)
        {
            this.Settings = settings;
        }

        /// <summary>
        /// Starts a new pass: dataFlow becomes the current state, and dataFlowFactory supplies the
        /// empty instances that CreateCopyOfCurrentDataFlow fills by copying.
        /// </summary>
        public void Restart(ITypesDataFlow dataFlow, Func<ITypesDataFlow> dataFlowFactory)
        {
            this.DataFlow = dataFlow;
            this.dataFlowFactory = dataFlowFactory;
        }

        protected override void VisitStaticVarDecl(StaticVarDecl x)
        {
            // A static variable keeps its value between calls, so nothing is known of it at the
            // declaration and it is typed AnyType.
            this.DataFlow.SetTypeInfo(x, x.Variable.VarName, RoutineContext, ExTypeInfo.AnyType);
        }

        protected override void VisitGlobalVarDecl(DirectVarUse x)
        {
            // global binds the local name to a global variable, so the facts held for this
            // variable are dropped through Kill.
            this.DataFlow.Kill(x, RoutineContext);
        }

        protected override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
        {
            this.SetTypeInfo(x, PhpTypeCode.Object);
        }

        protected override void VisitUnsetStmt(VariableUse x)
        {
            // Only a plain local variable, not a field access, auto-global or $this, is narrowed:
            // its entry is set to default(ExTypeInfo) and the method returns. Any other target,
            // such as $obj->f or an array item, leads to the whole state being killed.
            var dirVarUse = x as DirectVarUse;
            if (dirVarUse != null && dirVarUse.IsMemberOf == null)
            {
                var name = dirVarUse.VarName;
                if (!name.IsAutoGlobal && !dirVarUse.VarName.IsThisVariableName)
                {
                    DataFlow.SetTypeInfo(dirVarUse, this.RoutineContext, default(ExTypeInfo));
                    return;
                }
            }
            
            DataFlow.KillAll();
        }

        protected override void VisitConstantUse(Expression astElement, IConstantTypeInfo constantInfo)
        {
            // Use constant type information
            if (constantInfo != null && constantInfo.Type != PhpTypeCode.Unknown)
                SetTypeInfo(astElement, constantInfo.Type);
        }

        protected override void VisitLiteral(Literal x, PhpTypeCode typeCode)
        {
            this.SetTypeInfo(x, typeCode);
        }

        protected override void VisitNullLiteral(NullLiteral x)
        {
            // A null literal is typed AnyType directly instead of through VisitLiteral's type
            // code.
            x.SetTypeInfo(ExTypeInfo.AnyType);
        }

        protected override void VisitConditionalEx(ConditionalEx x)
        {
            // Both branches must already carry types; the result combines them with Merge, since
            // either branch may supply the value.
            ExTypeInfo trueExTypeInfo = x.TrueExpr.GetTypeInfo(), falseExTypeInfo = x.FalseExpr.GetTypeInfo();
            x.SetTypeInfo(falseExTypeInfo.Merge(trueExTypeInfo));
        }

        protected override void VisitArrayEx(ArrayEx x)
        {
            SetTypeInfo(x, PhpTypeCode.PhpArray);
        }

        protected override void VisitUnaryEx(UnaryEx x)
        {
            // A missing operand gives AnyType; otherwise TypesHelper maps the operand type through
            // the operator, so (int)$x is Integer whatever $x holds.
            if (x.Expr != null)
                x.SetTypeInfo(TypesHelper.GetUnaryOperationResultType(x.Expr.GetTypeInfo(), x.Operation));
            else
                x.SetTypeInfo(ExTypeInfo.AnyType);
        }

        protected override void VisitBinaryEx(Operations operation, Expression binaryExpressionElement,
            Expression left, Expression right)
        {
            // Operand types are read from the child nodes, which must have been visited first; for
            // example $a . $b gives String and $a < $b gives the boolean set.
            ExTypeInfo leftExTypeInfo = left.GetTypeInfo();
            ExTypeInfo rightExTypeInfo = right.GetTypeInfo();
            ExTypeInfo expressionResultTypeInfo = TypesHelper.GetOperationResultType(leftExTypeInfo, rightExTypeInfo, operation);
            binaryExpressionElement.SetTypeInfo(expressionResultTypeInfo);
        }

        protected override void VisitArbitraryCodeEvalEx(Expression x)
        {
            // Evaluated code may assign any variable, so the whole state is killed and the result
            // is AnyType.
            this.DataFlow.KillAll();
            x.SetTypeInfo(ExTypeInfo.AnyType);
        }

        protected override void VisitVarLikeConstruct(VarLikeConstructUse astElement, VarLikeConstructInfo info, VarUseContext ctx)
        {
            // An element taken by reference inside an array literal, as in array(&$x), is typed
            // AnyType and handled as if passed by reference to an unknown routine at parameter 0.
            if (ctx.Type.HasFlag(VarUseContextType.ArrayRefItem))
            {
                astElement.SetTypeInfo(ExTypeInfo.AnyType);
                info.HandlePassedByRef(new RoutineReference(null), 0, CreateStatementContext());
            }

            // Each step builds a fresh StatementContext over the current DataFlow; the lvalue flag
            // tells LoadTypeInfo whether the use is a write, and the type read back afterwards
            // becomes the expression's type.
            info.LoadTypeInfo(CreateStatementContext(), this.GetVarLikeConstructInfoSettings(), ctx.Type.IsLValue());

            ExTypeInfo typesInfo = info.GetTypeInfo(CreateStatementContext());
            this.SetTypeInfo(astElement, typesInfo);
        }

        protected override void VisitAssignment(Expression assignElement, Expression lvalue,
            ICanBeAssignedInfo lvalueInfo, Expression rvalue, bool isRefAssign)
        {
            // Without assignable info, both the target and the assignment expression are left
            // untyped.
            if (lvalueInfo == null)
                return;

            // The target takes the rvalue type through HandleAssignment, and the assignment as an
            // expression has the same value, so in $a = $b = 5 both assignments are typed from 5.
            ExTypeInfo rightExTypeInfo = rvalue.GetTypeInfo();
            lvalueInfo.HandleAssignment(rvalue, rightExTypeInfo, CreateStatementContext(), isRefAssign);

            // set type of the assign expresion
            assignElement.SetTypeInfo(rightExTypeInfo);
        }

        protected override void VisitRoutineCall(Expression funcCall, IList<ActualParam> parameters,
            VarLikeConstructInfo[] parametersVarUseInfos, RoutineReference routineRef, VarLikeConstructInfo callVarUseInfo)
        {
            // set function call's types, if there is definition of function
            ExTypeInfo callResultTypeInfo = ExTypeInfo.AnyType;
            // An unknown callee gives AnyType; a known one gives GetReturnType in the routine's
            // type context, marked as a type hint when the reference itself is a hint.
            if (routineRef.RoutineTypesInfo != null)
            {
                callResultTypeInfo = routineRef.RoutineTypesInfo.GetReturnType(this.RoutineContext.TypeInfoContext);
                if (routineRef.IsHint)
                {
                    callResultTypeInfo = callResultTypeInfo.MakeTypeHint();
                }
            }

            funcCall.SetTypeInfo(callResultTypeInfo);

            // Variables that closures may capture by reference can be written during the call, so
            // they lose their types.
            foreach (var opIdx in this.RoutineContext.GetLambdaCanBeCapturedByRef())
            {
                DataFlow.SetTypeInfo(opIdx, ExTypeInfo.AnyType);
            }

            // Handle out parameters
            for (int i = 0; i < parameters.Count; i++)
            {
                // parametersVarUseInfos is indexed in step with parameters and must hold at least
                // parameters.Count entries; a null entry is an argument that is not a variable. A
                // hinted reference treats every variable argument as passed by reference;
                // otherwise only those the callee allows.
                VarLikeConstructInfo varUseInfo = parametersVarUseInfos[i];

                // NOT variable or invalid name index : also covers $this passed by ref
                if (varUseInfo != null)
                {
                    // handle params passed by reference
                    if (routineRef.IsHint || routineRef.RoutineTypesInfo.CanParamBePassedByRef(i))
                    {
                        varUseInfo.HandlePassedByRef(routineRef, i, CreateStatementContext());
                    }
                }
            }

            // Globals and this routine's static variables may change during the call, so both are
            // reset to AnyType after it.
            foreach (var globOpIdx in this.RoutineContext.GetGlobalVariables())
            {
                DataFlow.SetTypeInfo(globOpIdx, ExTypeInfo.AnyType);
            }

            foreach (var statOpIdx in this.RoutineContext.GetStaticVariables())
            {
                DataFlow.SetTypeInfo(statOpIdx, ExTypeInfo.AnyType);
            }
        }

        protected override void VisitCatchException(CatchException x)
        {
            // The caught variable holds an instance of the class named in the catch clause,
            // resolved in the routine's type context.
            var type = ExTypeInfo.GetTypeInfo(x.CatchItem.ClassName.GetTypeRef(), RoutineContext.TypeInfoContext);
            
            DataFlow.SetTypeInfo(x.CatchItem, x.CatchItem.Variable.VarName, RoutineContext, type);
        }

        protected override void VisitJumpStmt(JumpStmt x)
        {
            // Only return with a value counts; each such return is merged into InferredReturnType,
            // which so accumulates over all returns of the routine.
            if (x.Type != JumpStmt.Types.Return) return;
            if (x.Expression == null) return;
            
            var type = x.Expression.GetTypeInfo();
            RoutineContext.RoutineTypesInfo.InferredReturnType = RoutineContext.RoutineTypesInfo.InferredReturnType.Merge(type);
        }

        protected override void VisitExitEx(ExitEx x)
        {
            // We don't do anything, but exit terminates execution, so we may want to do something like kill all locals.
        }

        #region Join points handling
        protected override void SetCurrentDataFlow(Object dataFlow)
        {
            // The cast requires an ITypesDataFlow, as produced by GetCurrentDataFlow and
            // CreateCopyOfCurrentDataFlow.
            this.DataFlow = (ITypesDataFlow) dataFlow;
        }

        protected override Object GetCurrentDataFlow()
        {
            return this.DataFlow;
        }

        protected override Object CreateCopyOfCurrentDataFlow()
        {
            // The factory given to Restart supplies a new instance that takes the current state
            // through Copy; before Restart the factory is null.
            ITypesDataFlow newDataFlow = this.dataFlowFactory.Invoke();
            newDataFlow.Copy(this.DataFlow);
            return newDataFlow;
        }

        /// <summary>
        /// Merging happens in place on dest; no new object is returned.
        /// </summary>
        protected override void MergeDataFlows(Object dest, Object other)
        {
            ((ITypesDataFlow) dest).Merge((ITypesDataFlow) other);
        }

        protected override void VisitConditionalJoinPointResultExpression(PhilConditionalJoinPoint joinPoint, Expression resultExpr)
        {
            // Branch elements that are not expressions are ignored: with both present their types
            // are merged, with one its type is copied, and with neither resultExpr keeps the type
            // it had.
            var leftExpression = joinPoint.Conditional.TrueExpr.Element as Expression;
            var rightExpression = joinPoint.Conditional.FalseExpr.Element as Expression;

            if (leftExpression != null && rightExpression != null)
            {
                resultExpr.SetTypeInfo(
                    leftExpression.GetTypeInfo().Merge(
                        rightExpression.GetTypeInfo()));
            }
            else if (leftExpression != null || rightExpression != null)
            {
                resultExpr.SetTypeInfo((leftExpression ?? rightExpression).GetTypeInfo());
            }
        }
        #endregion

        private void SetTypeInfo(Expression ex, ExTypeInfo typeInfo)
        {
            ex.SetTypeInfo(typeInfo);
        }

        private void SetTypeInfo(Expression ex, PhpTypeCode typeCode)
        {
            ex.SetTypeInfo(ExTypeInfo.GetTypeInfo(typeCode));
        }

        private void SetTypeInfo(Expression ex, TypeRef type)
        {
            ex.SetTypeInfo(ExTypeInfo.GetTypeInfo(type, RoutineContext.TypeInfoContext));
        }

        private void SetDataFlow(LangElement x, VariableName name, ExTypeInfo typeInfo)
        {
            this.DataFlow.SetTypeInfo(x, name, this.RoutineContext, typeInfo);
        }

        private void SetDataFlow(DirectVarUse dirVarUse, ExTypeInfo typeInfo)
        {
            this.DataFlow.SetTypeInfo(dirVarUse, this.RoutineContext, typeInfo);
        }

        /// <summary>
        /// Every location pointerIdx may point to gets its old type merged with typeInfo, since the
        /// write may land on any of them; none is overwritten.
        /// </summary>
        private void SetAllPointsTo(int pointerIdx, ExTypeInfo typeInfo)
        {
            foreach (int idx in this.RoutineContext.PointsTo(pointerIdx))
                this.DataFlow.SetTypeInfo(idx,
                    this.DataFlow.GetTypeInfo(idx).Merge(typeInfo));
        }

        private void KillAllCanBePointedTo()
        {
            // Every location that some pointer may reference is reset to AnyType.
            foreach (int idx in this.RoutineContext.CanBePointedTo())
                this.DataFlow.SetTypeInfo(idx, ExTypeInfo.AnyType);
        }

        private VarLikeConstructInfo.Settings GetVarLikeConstructInfoSettings()
        {
            // Fields and global variables are loaded only when the matching analysis setting is
            // on.
            return new VarLikeConstructInfo.Settings
            {
                LoadFieldInfo = Settings.FieldsAnalysis,
                LoadGlobalVariablesInfo = Settings.GlobalVariablesAnalysis,
            };
        }

        private StatementContext CreateStatementContext()
        {
            // The context holds the DataFlow current at creation, so one made before
            // SetCurrentDataFlow or Restart switches state still refers to the old one.
            return new StatementContext(this.RoutineContext, this.Tables, this.DataFlow);
        }
    }
}
