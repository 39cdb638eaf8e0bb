/*
 * Computes a coarse, flow-insensitive points-to approximation for one routine. Analyze walks every
 * basic block of the flow graph with the nested visitor. For each reference assignment, the
 * visitor marks the left side as a possible pointer and the right side as a possible target. It
 * also records variables that closures capture by reference. Analyze copies the results into the
 * three fields that the queries read, so it must run before any query.
 */
using System.Collections.Generic;
using System.Linq;
using PHP.Core.AST;
using PHP.Core;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Phil;

namespace PHP.ControlFlow.Framework.PointsTo
{
    public sealed class FastPointsToAnalysis : IPointsToAnalysis
    {
        Fixed64BitVector isPointer;
        /// <summary>
        /// Holds the variable indices taken from the visitor's target vector. It is both the answer
        /// of GetCanBePointedTo and the candidate list for GetPointsTo.
        /// </summary>
        int[]/*!*/ canBePointedTo;
        List<int> lambdaCapturedByRef;

        #region IPointsToAnalysis Members

        public void Analyze(RoutineContext routineContext)
        {
            Visitor visitor = new Visitor(routineContext);

            foreach (BasicBlock block in routineContext.FlowGraph.Blocks)
            {
                visitor.Linearize(block);
            }

            isPointer = visitor.IsPointer;
            canBePointedTo = visitor.CanBePointedTo.ToArray(routineContext.VarsCount);
            lambdaCapturedByRef = visitor.LambdaCapturedByRef;
        }

        public IEnumerable<int> GetPointsTo(int variableIndex, RoutineContext routineContext)
        {
            // Every pointer is assumed to reach every target except itself. For example, after $a
            // = &$b and $c = &$d, GetPointsTo for $a yields $b and $d, and a variable that is not
            // a pointer yields nothing.
            if (isPointer[variableIndex])
                foreach (int v in canBePointedTo)
                    if (variableIndex != v)
                        yield return v;
        }

        public IEnumerable<int>/*!*/GetCanBePointedTo(RoutineContext routineContext)
        {
            return canBePointedTo;
        }

        public bool CanBePointer(int varIdx, RoutineContext routineContext)
        {
            return isPointer[varIdx];
        }

        public IEnumerable<int> GetLambdaCanBeCapturedByRef()
        {
            return lambdaCapturedByRef;
        }

        #endregion
        
        class Visitor : PhilVisitor
        {
            RoutineContext routineContext;

            public List<int> LambdaCapturedByRef
            {
                get;
                private set;
            }
            public Fixed64BitVector IsPointer { get; set; }
            public Fixed64BitVector CanBePointedTo { get; set; }

            public Visitor(RoutineContext routineContext)
            {
                this.routineContext = routineContext;
                this.IsPointer = new Fixed64BitVector();
                this.CanBePointedTo = new Fixed64BitVector();
                this.LambdaCapturedByRef = new List<int>();
            }

            protected override void VisitRefAssignment(RefAssignEx x)
            {
                this.IsPointer = SetBits(x.LValue, IsPointer);
                this.CanBePointedTo = SetBits(x.RValue, CanBePointedTo);
            }

            /// <summary>
            /// Sets the bit of the single direct local variable. An expression that cannot be an
            /// lvalue, or whose info is not a DirectLocalVarInfo, sets every bit up to VarsCount
            /// instead, so the analysis over-approximates rather than missing a variable.
            /// </summary>
            Fixed64BitVector SetBits(Expression x, Fixed64BitVector value)
            {
                if (!x.CanBeLValue())
                    return SetAllBits(value);

                // The cast relies on every expression that can be an lvalue being a
                // VarLikeConstructUse.
                DirectLocalVarInfo varInfo = GetVarLikeConstructInfo((VarLikeConstructUse)x) as DirectLocalVarInfo;
                if (varInfo != null)
                    value[varInfo.GetVarIndex(this.routineContext)] = true;
                else
                    return SetAllBits(value);

                return value;
            }

            protected override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                if (x.UseParams != null)
                {
                    foreach (FormalParam useParam in x.UseParams)
                    {
                        // A variable captured by reference in several closures is added once per
                        // closure, so the list may hold duplicates.
                        if (useParam.PassedByRef)
                            LambdaCapturedByRef.Add(useParam.GetVarIndex(useParam.Name, this.routineContext));
                    }
                }
            }

            Fixed64BitVector SetAllBits(Fixed64BitVector value)
            {
                for (int i = 0; i < routineContext.VarsCount; i++)
                    value[i] = true;

                return value;
            }
        }
    }
}
