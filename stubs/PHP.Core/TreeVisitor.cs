// Replacement (stand-in) of the outside PHP.Core syntax-tree library: only what src/ calls.
using System.Collections.Generic;

namespace PHP.Core.AST
{
    /// <summary>
    /// Visitor of the syntax tree: one Visit method per node kind, called from the node's VisitMe.
    /// The defaults of composite nodes walk their children in source order (through
    /// <c>child.VisitMe(this)</c>); the defaults of leaves do nothing.
    /// </summary>
    public class TreeVisitor
    {
        /// <summary>Dispatches to the Visit method of the element's own kind.</summary>
        public virtual void VisitElement(LangElement element)
        {
            element.VisitMe(this);
        }

        private void Walk(LangElement element)
        {
            if (element != null)
                element.VisitMe(this);
        }

        private void WalkAll<T>(IEnumerable<T> elements) where T : LangElement
        {
            if (elements != null)
                foreach (var element in elements)
                    Walk(element);
        }

        private void WalkCall(FunctionCall x)
        {
            Walk(x.IsMemberOf);
            WalkAll(x.CallSignature.Parameters);
        }

        private void WalkSignature(Signature signature)
        {
            if (signature != null)
                WalkAll(signature.FormalParams);
        }

        #region Declarations

        public virtual void VisitGlobalCode(GlobalCode x) { WalkAll(x.Statements); }
        public virtual void VisitNamespaceDecl(NamespaceDecl x) { WalkAll(x.Statements); }
        public virtual void VisitFunctionDecl(FunctionDecl x) { WalkSignature(x.Signature); WalkAll(x.Body); }
        public virtual void VisitTypeDecl(TypeDecl x) { WalkAll(x.Members); }
        public virtual void VisitMethodDecl(MethodDecl x) { WalkSignature(x.Signature); WalkAll(x.Body); }
        public virtual void VisitFieldDeclList(FieldDeclList x) { WalkAll(x.Fields); }
        public virtual void VisitFieldDecl(FieldDecl x) { Walk(x.Initializer); }
        public virtual void VisitFormalParam(FormalParam x) { Walk(x.InitValue); }
        public virtual void VisitClassConstDeclList(ClassConstDeclList x) { WalkAll(x.Constants); }
        public virtual void VisitClassConstantDecl(ClassConstantDecl x) { Walk(x.Initializer); }
        public virtual void VisitGlobalConstDeclList(GlobalConstDeclList x) { WalkAll(x.Constants); }
        public virtual void VisitGlobalConstantDecl(GlobalConstantDecl x) { Walk(x.Initializer); }

        #endregion

        #region Statements

        public virtual void VisitExpressionStmt(ExpressionStmt x) { Walk(x.Expression); }
        public virtual void VisitBlockStmt(BlockStmt x) { WalkAll(x.Statements); }
        public virtual void VisitIfStmt(IfStmt x) { WalkAll(x.Conditions); }
        public virtual void VisitConditionalStmt(ConditionalStmt x) { Walk(x.Condition); Walk(x.Statement); }

        public virtual void VisitWhileStmt(WhileStmt x)
        {
            if (x.LoopType == WhileStmt.Type.Do)
            {
                Walk(x.Body);
                Walk(x.CondExpr);
            }
            else
            {
                Walk(x.CondExpr);
                Walk(x.Body);
            }
        }

        public virtual void VisitForStmt(ForStmt x)
        {
            WalkAll(x.InitExList);
            WalkAll(x.CondExList);
            WalkAll(x.ActionExList);
            Walk(x.Body);
        }

        public virtual void VisitForeachStmt(ForeachStmt x)
        {
            Walk(x.Enumeree);
            if (x.KeyVariable != null)
                Walk(x.KeyVariable.Variable);
            Walk(x.ValueVariable.Variable);
            Walk(x.ValueVariable.List);
            Walk(x.Body);
        }

        public virtual void VisitSwitchStmt(SwitchStmt x) { Walk(x.SwitchValue); WalkAll(x.SwitchItems); }
        public virtual void VisitSwitchItem(SwitchItem x) { WalkAll(x.Statements); }
        public virtual void VisitCaseItem(CaseItem x) { Walk(x.CaseVal); VisitSwitchItem(x); }
        public virtual void VisitDefaultItem(DefaultItem x) { VisitSwitchItem(x); }
        public virtual void VisitJumpStmt(JumpStmt x) { Walk(x.Expression); }
        public virtual void VisitGotoStmt(GotoStmt x) { }
        public virtual void VisitLabelStmt(LabelStmt x) { }
        public virtual void VisitTryStmt(TryStmt x) { WalkAll(x.Statements); WalkAll(x.Catches); Walk(x.FinallyItem); }
        public virtual void VisitCatchItem(CatchItem x) { Walk(x.Variable); WalkAll(x.Statements); }
        public virtual void VisitFinallyItem(FinallyItem x) { WalkAll(x.Statements); }
        public virtual void VisitThrowStmt(ThrowStmt x) { Walk(x.Expression); }
        public virtual void VisitEchoStmt(EchoStmt x) { WalkAll(x.Parameters); }
        public virtual void VisitUnsetStmt(UnsetStmt x) { WalkAll(x.VarList); }
        public virtual void VisitGlobalStmt(GlobalStmt x) { WalkAll(x.VarList); }
        public virtual void VisitStaticStmt(StaticStmt x) { WalkAll(x.StVarList); }
        public virtual void VisitStaticVarDecl(StaticVarDecl x) { Walk(x.Variable); Walk(x.Initializer); }
        public virtual void VisitDeclareStmt(DeclareStmt x) { Walk(x.Statement); }

        #endregion

        #region Variables and calls

        public virtual void VisitDirectVarUse(DirectVarUse x) { Walk(x.IsMemberOf); }
        public virtual void VisitIndirectVarUse(IndirectVarUse x) { Walk(x.IsMemberOf); Walk(x.VarNameEx); }
        public virtual void VisitItemUse(ItemUse x) { Walk(x.IsMemberOf); Walk(x.Array); Walk(x.Index); }
        public virtual void VisitDirectStFldUse(DirectStFldUse x) { Walk(x.TypeRef); }
        public virtual void VisitIndirectStFldUse(IndirectStFldUse x) { Walk(x.TypeRef); Walk(x.FieldNameExpr); }
        public virtual void VisitFunctionCall(FunctionCall x) { WalkCall(x); }
        public virtual void VisitDirectFcnCall(DirectFcnCall x) { VisitFunctionCall(x); }
        public virtual void VisitIndirectFcnCall(IndirectFcnCall x) { Walk(x.NameExpr); VisitFunctionCall(x); }
        public virtual void VisitDirectStMtdCall(DirectStMtdCall x) { Walk(x.TypeRef); VisitFunctionCall(x); }
        public virtual void VisitIndirectStMtdCall(IndirectStMtdCall x) { Walk(x.TypeRef); Walk(x.MethodNameVar); VisitFunctionCall(x); }
        public virtual void VisitNewEx(NewEx x) { Walk(x.ClassNameRef); Walk(x.IsMemberOf); WalkAll(x.CallSignature.Parameters); }
        public virtual void VisitActualParam(ActualParam x) { Walk(x.Expression); }

        public virtual void VisitArrayEx(ArrayEx x)
        {
            foreach (var item in x.Items)
            {
                Walk(item.Index);
                var valueItem = item as ValueItem;
                Walk(valueItem != null ? valueItem.ValueExpr : ((RefItem)item).RefToGet);
            }
        }

        #endregion

        #region Expressions

        public virtual void VisitListEx(ListEx x) { WalkAll(x.LValues); Walk(x.RValue); }
        public virtual void VisitAssignEx(AssignEx x) { Walk(x.LValue); }
        public virtual void VisitValueAssignEx(ValueAssignEx x) { VisitAssignEx(x); Walk(x.RValue); }
        public virtual void VisitRefAssignEx(RefAssignEx x) { VisitAssignEx(x); Walk(x.RValue); }
        public virtual void VisitBinaryEx(BinaryEx x) { Walk(x.LeftExpr); Walk(x.RightExpr); }
        public virtual void VisitUnaryEx(UnaryEx x) { Walk(x.Expr); }
        public virtual void VisitIncDecEx(IncDecEx x) { Walk(x.Variable); }
        public virtual void VisitConcatEx(ConcatEx x) { WalkAll(x.Expressions); }
        public virtual void VisitConditionalEx(ConditionalEx x) { Walk(x.CondExpr); Walk(x.TrueExpr); Walk(x.FalseExpr); }
        public virtual void VisitInstanceOfEx(InstanceOfEx x) { Walk(x.Expression); Walk(x.ClassNameRef); }
        public virtual void VisitTypeOfEx(TypeOfEx x) { Walk(x.ClassNameRef); }
        public virtual void VisitIssetEx(IssetEx x) { WalkAll(x.VarList); }
        public virtual void VisitEmptyEx(EmptyEx x) { Walk(x.Expression); }
        public virtual void VisitExitEx(ExitEx x) { Walk(x.ResulExpr); }
        public virtual void VisitEvalEx(EvalEx x) { Walk(x.Code); }
        public virtual void VisitIncludingEx(IncludingEx x) { Walk(x.Target); }
        public virtual void VisitShellEx(ShellEx x) { Walk(x.Command); }
        public virtual void VisitStringLiteralDereferenceEx(StringLiteralDereferenceEx x) { Walk(x.StringExpr); Walk(x.KeyExpr); }
        public virtual void VisitLambdaFunctionExpr(LambdaFunctionExpr x) { WalkSignature(x.Signature); WalkAll(x.UseParams); WalkAll(x.Body); }

        #endregion

        #region Constants, literals and type references

        public virtual void VisitConstantUse(ConstantUse x) { }
        public virtual void VisitGlobalConstUse(GlobalConstUse x) { }
        public virtual void VisitClassConstUse(ClassConstUse x) { }
        public virtual void VisitPseudoConstUse(PseudoConstUse x) { }
        public virtual void VisitIntLiteral(IntLiteral x) { }
        public virtual void VisitLongIntLiteral(LongIntLiteral x) { }
        public virtual void VisitDoubleLiteral(DoubleLiteral x) { }
        public virtual void VisitStringLiteral(StringLiteral x) { }
        public virtual void VisitBinaryStringLiteral(BinaryStringLiteral x) { }
        public virtual void VisitBoolLiteral(BoolLiteral x) { }
        public virtual void VisitNullLiteral(NullLiteral x) { }
        public virtual void VisitDirectTypeRef(DirectTypeRef x) { }
        public virtual void VisitIndirectTypeRef(IndirectTypeRef x) { Walk(x.ClassNameVar); }

        #endregion
    }
}
