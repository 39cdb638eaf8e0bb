using System.Collections.Generic;
using System.Diagnostics;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Analyses
{
    /// <summary>
    /// Tracks, per local variable index, whether the variable holds a known value. Any construct
    /// that could change a variable in a way this pass cannot follow sets it to NotAConstant.
    /// </summary>
    public class ConstantPropagator : RPhilVisitor
    {
        #region initialization

        public ConstantPropagator(ITypeTables tables, RoutineContext routineContext):base(routineContext, tables)
        {

        }

        public ConstantPropagationDataFlow DataFlow { get; private set; }

        /// <summary>
        /// Must be called before visiting. Every handler reads DataFlow without a null check.
        /// </summary>
        public void Reset(ConstantPropagationDataFlow dataFlow)
        {
            this.DataFlow = dataFlow;
        }

        #endregion

        protected override void VisitGlobalVarDecl(DirectVarUse x) {
            //We cannot determine variable value if its declared using 'global' keyword
            DataFlow.SetValue(x.GetVarIndex(RoutineContext), ExpressionValue.NotAConstant);
        }

        protected override void VisitStaticVarDecl(StaticVarDecl x) {
            //We cannot determine variable value if its declared using 'static' keyword
            DataFlow.SetValue(x.Variable.GetVarIndex(RoutineContext), ExpressionValue.NotAConstant);
        }

        protected override void VisitListEx(ListEx listEx, ListExInfo listExInfo) {

            // Values read from an array element are not tracked, so both the must- and the
            // may-referenced targets of list() lose their constant value.
            foreach (int varIndex in listExInfo.GetMustReferenceVars(CreateStatementContext(), false)) {
                DataFlow.SetValue(varIndex, ExpressionValue.NotAConstant);
            }

            foreach (int varIndex in listExInfo.GetMayReferenceVars(CreateStatementContext(), false)) {
                DataFlow.SetValue(varIndex, ExpressionValue.NotAConstant);
            }
        }

        #region PHIL visitor

        /// <summary>
        /// A constant (true, false, null or a declared one) gives its value here already, so that
        /// assignments of it propagate; the expression evaluator runs only afterwards.
        /// </summary>
        protected override void VisitConstantUse(Expression astElement, IConstantTypeInfo constantInfo)
        {
            if (constantInfo != null)
                astElement.SetValue(constantInfo.Value);
        }

        protected internal override void VisitAssignment(PhilAssignment x)
        {
            // Assignments to a list are handled by VisitListEx, so they are skipped here.
            if (x.LValueList != null) {
                return;
            }

            VarLikeConstructInfo lValueInfo = GetVarLikeConstructInfo( x.LValue);
            IncDecEx incDecEx = x.AssignExpression as IncDecEx;
            // For a post-increment or post-decrement, the expression's own value is the old value,
            // not the assigned one. So the new value is not known here and is not recorded.
            // Pre-forms and plain assignments yield the new value.
            var value = incDecEx != null && incDecEx.Post ? ExpressionValue.NotAConstant : ExpressionValue.GetValue(x.RValue);
            HandleValueAssignment(lValueInfo, value);

            if (incDecEx == null || incDecEx.Post == false) {
                ExpressionValue.SetValue(x.AssignExpression, value);    
            }
        }

        private void HandleValueAssignment( ICanBeAssignedInfo lValueInfo, object value) {
            // A must-reference target certainly receives the value. A may-reference target might
            // or might not, so its previous known value can no longer be trusted.
            foreach (int varIndex in lValueInfo.GetMustReferenceVars(CreateStatementContext(), false)) {
                // A null constant is stored as NullValue, apart from the internal null of an
                // uninitialized variable.
                DataFlow.SetValue(varIndex, value ?? ConstantPropagationDataFlow.NullValue);
            }

            foreach (int varIndex in lValueInfo.GetMayReferenceVars(CreateStatementContext(), false)) {
                DataFlow.SetValue(varIndex, ExpressionValue.NotAConstant);
            }
        }

        protected override void VisitRefAssignment(RefAssignEx x) 
        {
            VarLikeConstructInfo lValueInfo = GetVarLikeConstructInfo(x.LValue);

            // After a reference assignment the variable aliases another storage location, so its
            // value is no longer known; nor is that of any variable the target may name, such as
            // $$name. The true flag includes reference targets.
            foreach (int var in lValueInfo.GetMustReferenceVars(CreateStatementContext(), true)) {
                DataFlow.SetValue(var, ExpressionValue.NotAConstant);
            }

            foreach (int var in lValueInfo.GetMayReferenceVars(CreateStatementContext(), true)) {
                DataFlow.SetValue(var, ExpressionValue.NotAConstant);
            }
        }

        protected override void VisitVarLikeConstruct(VarLikeConstructUse x, VarLikeConstructInfo varLikeConstructInfo, VarUseContext ctx) {
            DirectLocalVarInfo directLocalVarInfo = varLikeConstructInfo as DirectLocalVarInfo;
            // Only plain local variables carry tracked values. Fields, array items and indirect
            // names leave the expression without a value.
            if (directLocalVarInfo == null)
                return;

            object value = DataFlow.GetValue(directLocalVarInfo.GetVarIndex(RoutineContext));
            ExpressionValue.SetValue(x, value == ConstantPropagationDataFlow.NullValue ? null : value);            
        }

        protected override void VisitRoutineCall(Expression funcCall, IList<ActualParam> parameters, VarLikeConstructInfo[] parametersVarUseInfos, RoutineReference routineRef, VarLikeConstructInfo callVarUseInfo)
        {
            for(int index = 0; index < parameters.Count; index++)
            {
                if (parametersVarUseInfos[index] != null)
                {                    
                    // A hint cannot say how parameters are passed, so any variable argument is
                    // treated as possibly written by reference.
                    if (routineRef.IsHint || routineRef.RoutineTypesInfo.CanParamBePassedByRef(index))
                    {
                        HandleValueAssignment(parametersVarUseInfos[index], ExpressionValue.NotAConstant);
                    }
                }
            }

            // Lambda functions can modify values of captured variables so those values are
            // no longer precise. Lambda funcitons can be invoked indirectly like in the following example:
            // $f = function() use(&$a) { $b = 1; $a = 2;};
            // call_user_func($f); //variable $a can be modified so the value for $a is -> CANNOT BE DETERMINED ($b value is still precise)
            // $s = $b;
            foreach (int var in RoutineContext.GetLambdaCanBeCapturedByRef()) {
                DataFlow.SetValue(var, ExpressionValue.NotAConstant);
            }

            // Since local variables can have the same names as variables defined at global scope
            // we have to invalidate all global and static variables because they can be modified inside this function
            // This is the result of dynamic nature of the PHP because we don't know what variable is (global or local)
            // if name of the variable used in the expression:
            //
            // function f($a) {
            //  $b = 1;
            //  $a->g();
            // } 
            // FIRST ANALYZED CODE:
            //
            // AT PROGRAM ENTRY POINT:
            //
            // $a = 1; ---> THIS CONSTANT PROPAGATION WILL WORK
            // f(new A());
            // $b = $a;
            //
            // SECOND ANALYZED CODE
            //
            // AT PROGRAM ENTRY POINT
            //
            // f(1); 
            // $b = $a; ---> THIS CONSTANT PROPAGATION WILL BE INVALIDATED

            foreach (ushort var in RoutineContext.GetGlobalVariables()) {
                DataFlow.SetValue(var, ExpressionValue.NotAConstant);
            }

            foreach (ushort var in RoutineContext.GetStaticVariables()) {
                DataFlow.SetValue(var, ExpressionValue.NotAConstant);
            }
        }

        #endregion

        #region Create/Set/Merge data flow

        /// <summary>
        /// The four overrides below let the base visitor fork the state at branches and merge it at
        /// joins. A copy must be independent of the original, or one branch would change the other.
        /// </summary>
        protected override object GetCurrentDataFlow()
        {
            return DataFlow;
        }

        protected override object CreateCopyOfCurrentDataFlow()
        {
            // The copy is made through Copy on a new instance, never by sharing DataFlow.
            var copyOfDataFlow = new ConstantPropagationDataFlow(RoutineContext);
            copyOfDataFlow.Copy(DataFlow);
            return copyOfDataFlow;
        }

        protected override void SetCurrentDataFlow(object dataFlow)
        {
            DataFlow = (ConstantPropagationDataFlow)dataFlow;
        }

        protected override void MergeDataFlows(object dest, object other)
        {

                ((ConstantPropagationDataFlow)dest).Merge((ConstantPropagationDataFlow)other);
        }

        #endregion

        private StatementContext CreateStatementContext() {
            return new StatementContext(RoutineContext, Tables, null);
        }

        #region Helper functions

        /// <summary>
        /// Compiled only in DEBUG builds. In other builds, calls to it are removed.
        /// </summary>
        [Conditional("DEBUG")]
        void AssertInvariants()
        {
        }



        #endregion
    }
}
