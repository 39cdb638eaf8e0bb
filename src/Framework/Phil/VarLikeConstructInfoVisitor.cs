/*
 * Walks the linearised program and stores a VarLikeConstructInfo on each variable-like AST node it
 * reaches. The kind of info is chosen from the node's shape: local, global, auto-global or $this
 * variables, direct or indirect instance and static fields, array elements, array literals and
 * function calls. GetVarLikeConstructInfo and ListExInfo.Create read these annotations later. The
 * RoutineContext given at construction decides which local names count as global.
 */
namespace PHP.ControlFlow.Framework.Phil {
    using PHP.ControlFlow.Framework.Tables;
    using PHP.Core;
    using PHP.Core.AST;
    public class VarLikeConstructInfoVisitor : PhilVisitor {
        public VarLikeConstructInfoVisitor(RoutineContext ctx) {
            RoutineContext = ctx;
        }

        protected RoutineContext RoutineContext { get; private set; }

        /// <summary>
        /// Stores the info on the node and then continues the walk into it.
        /// </summary>
        protected override void VisitVarLikeConstruct(VarLikeConstructUse astElement, VarLikeConstructInfo info, VarUseContext ctx) {
            AnnotateVarLikeConstruct(astElement, info);
            base.VisitLangElement(astElement);
        }

        protected void AnnotateVarLikeConstruct(VarLikeConstructUse x, VarLikeConstructInfo info) {
            x.SetVarLikeConstructInfo(info);
        }

        protected void AnnotateFunctionCall(VarLikeConstructUse x, RoutineReference routine) {
            x.SetVarLikeConstructInfo(new FunctionCallVarLikeConstructInfo(routine, x));
        }

        protected void AnnotateArrayEx(ArrayEx x) {
            x.SetVarLikeConstructInfo(new ArrayExVarLikeConstructInfo(x));
        }

        protected override void VisitDirectLocalVarUse(DirectVarUse x, VarUseContext ctx) {
            VarLikeConstructInfo info = null;
            // The checks run in this order, so $this and auto-globals are classified before the
            // routine's global set is consulted, and only the remaining names become
            // DirectLocalVarInfo.
            if (x.VarName.IsThisVariableName) {
                info = new ThisVarInfo();
            } else if (x.VarName.IsAutoGlobal) {
                info = new AutoGlobalVarInfo();
            } else if (RoutineContext.IsGlobal(x.GetVarIndex(RoutineContext))) {
                info = new GlobalVarUseInfo(x);
            } else {
                info = new DirectLocalVarInfo(x);
            }
            VisitVarLikeConstruct(x, info, ctx);
        }

        protected override void VisitIndirectLocalVarUse(IndirectVarUse x, VarUseContext ctx) {
            IndirectLocalVarInfo info = new IndirectLocalVarInfo();
            VisitVarLikeConstruct(x, info, ctx);
        }

        protected override void VisitDirectFieldUse(DirectVarUse accessExpr, Expression isMemberOf, VariableName fieldName, VarUseContext ctx) {
            DirectFieldUseInfo info = new DirectFieldUseInfo(isMemberOf, accessExpr);
            VisitVarLikeConstruct(accessExpr, info, ctx);
        }

        protected override void VisitIndirectFieldUse(IndirectVarUse accessExpr, Expression isMemberOf, Expression fieldName, VarUseContext ctx) {
            IndirectFieldUseInfo info = new IndirectFieldUseInfo(isMemberOf);
            VisitVarLikeConstruct(accessExpr, info, ctx);
        }

        protected override void VisitDirectStdFieldUse(DirectStFldUse x, VarUseContext ctx) {
            DirectStdFieldUseInfo info = new DirectStdFieldUseInfo(x);
            VisitVarLikeConstruct(x, info, ctx);
        }

        protected override void VisitIndirectStdFieldUse(IndirectStFldUse x, VarUseContext ctx) {
            IndirectStdFieldUseInfo info = new IndirectStdFieldUseInfo();
            VisitVarLikeConstruct(x, info, ctx);
        }

        protected override void VisitArrayElemAccess(VarLikeConstructUse accessExpr, VarLikeConstructUse array, Expression index, VarUseContext ctx) {
            // Reads the info already stored on the array operand, so that operand must be
            // annotated before the element access is visited; for $a[1][2], the info for $a[1]
            // wraps the info for $a.
            ArrayAccessUseInfo info = new ArrayAccessUseInfo(array.GetVarLikeConstructInfo(), index, accessExpr);
            VisitVarLikeConstruct(accessExpr, info, ctx);
        }

        protected override void VisitArrayEx(ArrayEx x) {
            // The array literal is annotated before its items are visited.
            AnnotateArrayEx(x);
            base.VisitArrayEx(x);
        }


        protected override void VisitFunctionCall(FunctionCall x) {
            // The call gets a routine reference with no target, and this override does not
            // continue the walk into the call's children.
            AnnotateFunctionCall(x, new RoutineReference(null, false));
        }



    }
}
