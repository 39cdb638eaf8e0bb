/*
 * Walks a PHP syntax tree by recursing into each node's children in a fixed order. Specific node
 * visits pass through chains of more general virtual hooks, such as literals to VisitLiteral,
 * constants and variables to VisitElement, and binary operations to an overload that gets the
 * operands. A subclass can override one level of a chain and still inherit the traversal. The
 * visitor keeps no state of its own, so every result a subclass needs must come from its own
 * fields. HierarchicalVisitorNoDecl reuses the same walk but stops at function, method and type
 * declarations.
 */
using System;
using System.Collections.Generic;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.AST;

namespace PHP.ControlFlow.Framework
{
    #region HierarchicalVisitor

    /// <summary>
    /// AST visitor that visits elements hierarchically.
    /// </summary>
    public class HierarchicalVisitor : TreeVisitor
    {
        #region Default Visit Methods

        /// <summary>
        /// End of the hook chains for constant uses, variable uses and the foreach and catch
        /// pseudo-nodes. It is empty, so by default those nodes end the walk, and overriding it
        /// catches all of them at once.
        /// </summary>
        public override void VisitElement(LangElement element) { }

        public override void VisitGlobalCode(GlobalCode x)
        {
            VisitStatementList(x.Statements);
        }

        /// <summary>
        /// These are declared virtual rather than override because they are new hooks for
        /// control-flow nodes. By default they go straight to VisitElement and visit no children.
        /// </summary>
        public virtual void VisitCatchException(CatchException x) { VisitElement(x); }
        public virtual void VisitForeachMoveNext(ForeachMoveNext x) { VisitElement(x); }
        public virtual void VisitForeachCurrent(ForeachCurrent x) { VisitElement(x); }
        public virtual void VisitForeachKey(ForeachKey x) { VisitElement(x); }
        /// <summary>
        /// Visits the key variable, then the value target, then the enumerated expression. The
        /// targets come before the enumeree here, unlike in VisitForeachStmt. When the value target
        /// is a list() pattern only that pattern is walked; otherwise its Variable is visited
        /// without a null check.
        /// </summary>
        public virtual void VisitForeachRewind(ForeachRewind x)
        {
            if (x.Foreach.KeyVariable != null)
                x.Foreach.KeyVariable.Variable.VisitMe(this);
            if (x.Foreach.ValueVariable.List != null)
                x.Foreach.ValueVariable.List.VisitMe(this);
            else
                x.Foreach.ValueVariable.Variable.VisitMe(this);
            x.Foreach.Enumeree.VisitMe(this);
        }
        public virtual void VisitForeachValid(ForeachValid x) { VisitElement(x); }
        public override void VisitConstantUse(ConstantUse x) { VisitElement(x); }

        /// <summary>
        /// Global and class constant uses both go through VisitConstantUse, so one override sees
        /// both kinds.
        /// </summary>
        public override void VisitGlobalConstUse(GlobalConstUse x)
        {
            VisitConstantUse(x);
        }

        public override void VisitClassConstUse(ClassConstUse x)
        {
            VisitConstantUse(x);
        }

        public override void VisitEmptyEx(EmptyEx x)
        {
            x.Expression.VisitMe(this);
        }

        /// <summary>
        /// Index is null for an item written without a key and is then skipped. When it is present,
        /// the key is visited before the value.
        /// </summary>
        public virtual void VisitArrayExValueItem(ValueItem x)
        {
            if (x.Index != null)
                x.Index.VisitMe(this);
            x.ValueExpr.VisitMe(this);
        }

        /// <summary>
        /// Same order as value items: the optional key first, then the referenced expression.
        /// </summary>
        public virtual void VisitArrayExRefItem(RefItem x)
        {
            if (x.Index != null)
                x.Index.VisitMe(this);
            x.RefToGet.VisitMe(this);
        }

        /// <summary>
        /// Every item is treated as either a ValueItem or a RefItem; any other item type makes the
        /// cast throw InvalidCastException.
        /// </summary>
        public override void VisitArrayEx(ArrayEx x)
        {
            ValueItem valueItem;
            foreach (var item in x.Items)
                if ((valueItem = item as ValueItem) != null)
                    VisitArrayExValueItem(valueItem);
                else
                    VisitArrayExRefItem((RefItem)item);
        }

        /// <summary>
        /// Order is the target (through VisitAssignEx), then the right side, then exactly one of
        /// two hooks. When AssignToNoAssign yields an operation, the assignment is reported as
        /// compound with that operation; when it yields null, it is reported as simple.
        /// </summary>
        public override void VisitValueAssignEx(ValueAssignEx x)
        {
            this.VisitAssignEx(x);
            x.RValue.VisitMe(this);

            Operations? binaryOp = x.Operation.AssignToNoAssign();
            if (binaryOp != null)
                this.VisitBinExValueAssignEx(x, binaryOp.Value);
            else
                this.VisitSimpleValueAssignEx(x);
        }

        /// <summary>
        /// Both hooks are empty and run only after both sides of the assignment have been walked.
        /// </summary>
        public virtual void VisitSimpleValueAssignEx(ValueAssignEx x) { }
        public virtual void VisitBinExValueAssignEx(ValueAssignEx x, Operations binaryOp) { }

        public override void VisitRefAssignEx(RefAssignEx x)
        {
            this.VisitAssignEx(x);
            x.RValue.VisitMe(this);
        }

        /// <summary>
        /// Called from the BinaryEx overload below after both operands are visited, so an override
        /// sees the operands already processed, in post-order.
        /// </summary>
        public virtual void VisitBinaryEx(Operations op, Expression binaryEx, Expression left, Expression right) { }

        public override void VisitBinaryEx(BinaryEx x)
        {
            x.LeftExpr.VisitMe(this);
            x.RightExpr.VisitMe(this);
            this.VisitBinaryEx(x.Operation, x, x.LeftExpr, x.RightExpr);
        }

        public override void VisitActualParam(ActualParam x)
        {
            x.Expression.VisitMe(this);
        }

        /// <summary>
        /// The receiver (IsMemberOf) is visited before the arguments. Each ActualParam goes through
        /// VisitActualParam, which visits only its expression. The function name is not visited
        /// here; the indirect overloads visit their name expressions before calling this.
        /// </summary>
        public override void VisitFunctionCall(FunctionCall x)
        {
            if (x.IsMemberOf != null) x.IsMemberOf.VisitMe(this);
            
            foreach (var param in x.CallSignature.Parameters)
                param.VisitMe(this);
        }

        /// <summary>
        /// All seven literal kinds funnel into this empty hook, which does not continue on to
        /// VisitElement.
        /// </summary>
        public virtual void VisitLiteral(Literal x)
        {            
        }
        
        public override void VisitIntLiteral(IntLiteral x)
        {
            VisitLiteral(x);
        }
        
        public override void VisitLongIntLiteral(LongIntLiteral x)
        {
            VisitLiteral(x);
        }
        
        public override void VisitDoubleLiteral(DoubleLiteral x)
        {
            VisitLiteral(x);
        }
        
        public override void VisitStringLiteral(StringLiteral x)
        {
            VisitLiteral(x);
        }
        
        public override void VisitBinaryStringLiteral(BinaryStringLiteral x)
        {
            VisitLiteral(x);
        }
        
        public override void VisitBoolLiteral(BoolLiteral x)
        {
            VisitLiteral(x);
        }
        
        public override void VisitNullLiteral(NullLiteral x)
        {
            VisitLiteral(x);
        }

        /// <summary>
        /// The string expression is visited before the key expression.
        /// </summary>
        public override void VisitStringLiteralDereferenceEx(StringLiteralDereferenceEx x)
        {            
            x.StringExpr.VisitMe(this);
            x.KeyExpr.VisitMe(this);
        }

        /// <summary>
        /// The receiver is visited before the node is handed to VisitElement. A direct variable use
        /// travels DirectVarUse, then SimpleVarUse, then CompoundVarUse, then this method, so
        /// overriding any of these levels catches it.
        /// </summary>
        public virtual void VisitVariableUse(VariableUse x)
        {
            if (x.IsMemberOf != null) x.IsMemberOf.VisitMe(this);
            VisitElement(x);
        }

        public virtual void VisitCompoundVarUse(CompoundVarUse x)
        {
            VisitVariableUse(x);
        }

        public virtual void VisitSimpleVarUse(SimpleVarUse x)
        {
            VisitCompoundVarUse(x);
        }

        public override void VisitDirectVarUse(DirectVarUse x)
        {
            VisitSimpleVarUse(x);
        }
        
        /// <summary>
        /// The hook chain runs first, covering the receiver and VisitElement. The array expression
        /// and the optional index follow, and the index is skipped when it is null.
        /// </summary>
        public override void VisitItemUse(ItemUse x)
        {
            VisitCompoundVarUse(x);

            x.Array.VisitMe(this);
            if (x.Index != null) x.Index.VisitMe(this);
        }

        public virtual void VisitStaticFieldUse(StaticFieldUse x)
        {
            VisitVariableUse(x);
        }
        
        public override void VisitDirectStFldUse(DirectStFldUse x)
        {
            VisitStaticFieldUse(x);
        }
        
        /// <summary>
        /// The field name expression is walked before the static field hook chain, which then
        /// visits any receiver and ends in VisitElement.
        /// </summary>
        public override void VisitIndirectStFldUse(IndirectStFldUse x)
        {
            x.FieldNameExpr.VisitMe(this);
            VisitStaticFieldUse(x);
        }

        public override void VisitDirectFcnCall(DirectFcnCall x)
        {
            VisitFunctionCall(x);
        }
        
        /// <summary>
        /// The computed name is visited before the receiver and the arguments.
        /// </summary>
        public override void VisitIndirectFcnCall(IndirectFcnCall x)
        {
            x.NameExpr.VisitMe(this);
            VisitFunctionCall(x);
        }

        public virtual void VisitStaticMtdCall(StaticMtdCall x)
        {
            VisitFunctionCall(x);
        }
        
        public override void VisitDirectStMtdCall(DirectStMtdCall x)
        {
            VisitStaticMtdCall(x);
        }
        
        /// <summary>
        /// The method name expression comes first, then the class name expression, but only when
        /// the type reference is indirect. Receiver and arguments follow through VisitFunctionCall;
        /// a direct type reference is not visited.
        /// </summary>
        public override void VisitIndirectStMtdCall(IndirectStMtdCall x)
        {
            x.MethodNameVar.VisitMe(this);
            IndirectTypeRef itr = x.TypeRef as IndirectTypeRef;
            if (itr != null)
                itr.ClassNameVar.VisitMe(this);
            VisitStaticMtdCall(x);
        }
        
        /// <summary>
        /// Case and default items both route to VisitSwitchItem, which walks only the item's
        /// statements.
        /// </summary>
        public override void VisitCaseItem(CaseItem x)
        {
            VisitSwitchItem(x);
        }
        
        public override void VisitDefaultItem(DefaultItem x)
        {
            VisitSwitchItem(x);
        }
        
        public override void VisitEvalEx(EvalEx x)
        {
            x.Code.VisitMe(this);
        }
        
        public override void VisitShellEx(ShellEx x)
        {
            x.Command.VisitMe(this);
        }

        public override void VisitIncludingEx(IncludingEx x)
        {
            if (x.Target != null)
                x.Target.VisitMe(this);            
        }
        #endregion

        #region Methods For Subgroups And Specific Nodes

        /// <summary>
        /// A non-virtual helper that, unlike VisitExpressionList, does not skip null entries.
        /// </summary>
        public void VisitElements(IList<LangElement> elements)
        {
            foreach (var element in elements)
                element.VisitMe(this);
        }

        /// <summary>
        /// Virtual so that a subclass can intercept whole statement lists. Global code, blocks,
        /// switch items, catch items, try bodies and finally blocks all pass through here.
        /// </summary>
        public virtual void VisitStatementList(IList<Statement> stmts)
        {
            foreach (var stmt in stmts)
                stmt.VisitMe(this);
        }

        public override void VisitStaticStmt(StaticStmt x)
        {
            foreach (var varDecl in x.StVarList)
                varDecl.VisitMe(this);
        }

        /// <summary>
        /// Entries may be null and are skipped. Used for concatenation, echo parameters, the three
        /// sections of a for statement and list() targets.
        /// </summary>
        public virtual void VisitExpressionList(IList<Expression> exprs)
        {
            foreach (var expr in exprs)
                if (expr != null) expr.VisitMe(this);
        }

        /// <summary>
        /// A null condition is skipped, but the statement is still walked.
        /// </summary>
        public override void VisitConditionalStmt(ConditionalStmt x)
        {
            if (x.Condition != null) x.Condition.VisitMe(this);
            x.Statement.VisitMe(this);
        }

        public override void VisitBlockStmt(BlockStmt x)
        {
            VisitStatementList(x.Statements);
        }

        public override void VisitDeclareStmt(DeclareStmt x)
        {
            if (x.Statement != null) x.Statement.VisitMe(this);
        }

        public override void VisitExitEx(ExitEx x)
        {
            if (x.ResulExpr != null) x.ResulExpr.VisitMe(this);
        }

        /// <summary>
        /// Visits only the target. The specific assignment overrides visit the right side after
        /// calling this.
        /// </summary>
        public override void VisitAssignEx(AssignEx x)
        {
            x.LValue.VisitMe(this);
        }

        /// <summary>
        /// The switch value comes first, then the items in declaration order.
        /// </summary>
        public override void VisitSwitchStmt(SwitchStmt x)
        {
            x.SwitchValue.VisitMe(this);
            foreach (SwitchItem item in x.SwitchItems)
                item.VisitMe(this);
        }

        public override void VisitSwitchItem(SwitchItem x)
        {
            VisitStatementList(x.Statements);
        }

        public override void VisitCatchItem(CatchItem x)
        {
            VisitStatementList(x.Statements);
        }

        public override void VisitConcatEx(ConcatEx x)
        {
            VisitExpressionList(x.Expressions);
        }

        /// <summary>
        /// Either branch may be null and is then skipped; the condition is always visited.
        /// </summary>
        public override void VisitConditionalEx(ConditionalEx x)
        {
            x.CondExpr.VisitMe(this);
            if (x.TrueExpr != null) x.TrueExpr.VisitMe(this);
            if (x.FalseExpr != null) x.FalseExpr.VisitMe(this);
        }

        public override void VisitIndirectTypeRef(IndirectTypeRef x)
        {
            x.ClassNameVar.VisitMe(this);
        }

        public override void VisitEchoStmt(EchoStmt x)
        {
            VisitExpressionList(x.Parameters);
        }

        public override void VisitExpressionStmt(ExpressionStmt x)
        {
            x.Expression.VisitMe(this);
        }

        /// <summary>
        /// The enumeree comes first here. Variable and List are checked independently, so both are
        /// walked if both are set, and the body is walked last.
        /// </summary>
        public override void VisitForeachStmt(ForeachStmt x)
        {
            x.Enumeree.VisitMe(this);
            if (x.KeyVariable != null)
                x.KeyVariable.Variable.VisitMe(this);
            if (x.ValueVariable.Variable != null)
                x.ValueVariable.Variable.VisitMe(this);
            if (x.ValueVariable.List != null)
                x.ValueVariable.List.VisitMe(this);
            x.Body.VisitMe(this);
        }

        /// <summary>
        /// Walks each condition and statement pair in order. A null condition is skipped while its
        /// statement is still walked.
        /// </summary>
        public override void VisitIfStmt(IfStmt x)
        {
            foreach (var cond in x.Conditions)
            {
                if (cond.Condition != null) cond.Condition.VisitMe(this);
                cond.Statement.VisitMe(this);
            }
        }

        public override void VisitIncDecEx(IncDecEx x)
        {
            x.Variable.VisitMe(this);
        }

        /// <summary>
        /// This bypasses the VisitVariableUse chain, so VisitElement is not called for indirect
        /// variable uses. Only the receiver and then the name expression are visited.
        /// </summary>
        public override void VisitIndirectVarUse(IndirectVarUse x)
        {
            if (x.IsMemberOf != null) x.IsMemberOf.VisitMe(this);
            x.VarNameEx.VisitMe(this);
        }

        public override void VisitInstanceOfEx(InstanceOfEx x)
        {
            x.Expression.VisitMe(this);
            x.ClassNameRef.VisitMe(this);
        }

        public override void VisitIssetEx(IssetEx x)
        {
            foreach (var varUse in x.VarList)
                varUse.VisitMe(this);
        }

        public override void VisitJumpStmt(JumpStmt x)
        {
            if (x.Expression != null) x.Expression.VisitMe(this);
        }

        /// <summary>
        /// Follows textual order, with the init, condition and action lists all walked before the
        /// body, not in execution order.
        /// </summary>
        public override void VisitForStmt(ForStmt x)
        {
            VisitExpressionList(x.InitExList);
            VisitExpressionList(x.CondExList);
            VisitExpressionList(x.ActionExList);
            x.Body.VisitMe(this);
        }

        public override void VisitListEx(ListEx x)
        {
            VisitExpressionList(x.LValues);
            if (x.RValue != null) x.RValue.VisitMe(this);
        }

        /// <summary>
        /// The class name reference comes first, then any receiver, then each constructor argument.
        /// </summary>
        public override void VisitNewEx(NewEx x)
        {
            x.ClassNameRef.VisitMe(this);
            if (x.IsMemberOf != null) x.IsMemberOf.VisitMe(this);
            foreach (var param in x.CallSignature.Parameters)
                param.VisitMe(this);
        }

        public override void VisitThrowStmt(ThrowStmt x)
        {
            x.Expression.VisitMe(this);
        }

        /// <summary>
        /// The try body is walked before the catch blocks, which come in declaration order, and
        /// the finally block comes last. A try may have no catch blocks.
        /// </summary>
        public override void VisitTryStmt(TryStmt x)
        {
            VisitStatementList(x.Statements);
            if (x.Catches != null)
                foreach (var c in x.Catches)
                    c.VisitMe(this);
            // The finally statements are walked directly, so the FinallyItem node itself is never
            // passed to VisitMe.
            if (x.FinallyItem != null)
                VisitStatementList(x.FinallyItem.Statements);
        }

        public override void VisitUnaryEx(UnaryEx x)
        {
            x.Expr.VisitMe(this);
        }

        public override void VisitUnsetStmt(UnsetStmt x)
        {
            foreach (var varUse in x.VarList)
                varUse.VisitMe(this);
        }

        /// <summary>
        /// The condition is visited once, before the body.
        /// </summary>
        public override void VisitWhileStmt(WhileStmt x)
        {
            x.CondExpr.VisitMe(this);
            x.Body.VisitMe(this);
        }
        #endregion
    }
    #endregion

    #region HierarchicalVisitorNoDecl
    /// <summary>
    /// AST visitor that visits elements hierarchically and skips declarations.
    /// </summary>
    public class HierarchicalVisitorNoDecl : HierarchicalVisitor
    {        
        /// <summary>
        /// Function bodies are not entered, so their statements never reach the hooks of the
        /// enclosing walk.
        /// </summary>
        public override void VisitFunctionDecl(FunctionDecl x)
        {
            // NOOP
        }

        /// <summary>
        /// Method declarations are skipped the same way, including their bodies.
        /// </summary>
        public override void VisitMethodDecl(MethodDecl x)
        {
            // NOOP
        }

        /// <summary>
        /// Whole type declarations are skipped, so none of their members are visited.
        /// </summary>
        public override void VisitTypeDecl(TypeDecl x)
        {
            // NOOP
        }
    }
    #endregion
}
