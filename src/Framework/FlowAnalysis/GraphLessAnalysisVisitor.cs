using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.Phil;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Walks a syntax tree without building a flow graph, carrying one current data flow through
    /// statements and merging copies at branches, loops and jumps.
    /// </summary>
    internal class GraphLessAnalysisVisitor<TDataFlow> : Phil.PhilVisitor.Linearizer
        where TDataFlow : class, IGraphLessDataFlow<TDataFlow>, IDisposable
    {
        private const int Threshold = 5;

        IDataFlowOperations<TDataFlow> dataFlowOperations;
        IGraphLessAnalysis<TDataFlow> analysis;

        List<BlockStructure<TDataFlow>> nestedBlocks = new List<BlockStructure<TDataFlow>>();
        /// <summary>
        /// Pooled one-element lists let a while loop's single condition be passed where a list of
        /// conditions is expected, without allocating a list per loop.
        /// </summary>
        DataPool<List<Expression>> singleExprListPool
            = new DataPool<List<Expression>>(() => new List<Expression>(1) { null });

        private TDataFlow CurrentDataFlow
        {
            get { return analysis.CurrentDataFlow; }
            set { analysis.CurrentDataFlow = value; }
        }

        private TDataFlow emptyDataFlow;
        private static readonly List<Expression> EmptyExprsList = new List<Expression>();

        public GraphLessAnalysisVisitor(
            IDataFlowOperations<TDataFlow> dataFlowOperations,
            TDataFlow emptyDataFlow,
            IGraphLessAnalysis<TDataFlow> analysis)
            : base(analysis.Visitor, true)
        {
            this.emptyDataFlow = emptyDataFlow;
            this.dataFlowOperations = dataFlowOperations;
            this.analysis = analysis;
        }

        public void Analyze(LangElement code, TDataFlow inputDataFlow)
        {
            CurrentDataFlow = inputDataFlow;
            code.VisitMe(this);
        }

        public void Analyze(IList<Statement> code, TDataFlow inputDataFlow)
        {
            CurrentDataFlow = inputDataFlow;
            VisitStatementList(code);
        }

        public override void VisitWhileStmt(WhileStmt x)
        {
            // The list is handed back to the pool after the loop is visited, so it must not be
            // kept by VisitLoop.
            var exprList = singleExprListPool.GetInstance();
                exprList[0] = x.CondExpr;
            VisitLoop(x, x.Body, exprList, EmptyExprsList);
            singleExprListPool.PoolInstance(exprList);
        }

        public override void VisitForStmt(ForStmt x)
        {
            // Init expressions run once before the loop, so they are visited in the incoming flow
            // rather than inside VisitLoop.
            foreach (var e in x.InitExList)
                e.VisitMe(this);

            VisitLoop(x, x.Body, x.CondExList, x.ActionExList);
        }

        public override void VisitJumpStmt(JumpStmt x)
        {
            // A return leaves the function, so it contributes no flow to any enclosing loop or
            // switch. Its value is still evaluated and the return handed to the analysis.
            if (x.Type == JumpStmt.Types.Return)
            {
                if (x.Expression != null)
                    x.Expression.VisitMe(this);
                base.VisitJumpStmt(x);
                return;
            }

            int levels = 1;
            var iconst = x.Expression as IntLiteral;
            if (iconst != null)
                levels = iconst.Value;
            // "break 0" acts like "break 1", so zero is raised to one level.
            if (levels == 0)
                levels = 1;

            // The innermost block is last in the list, so "break 2" picks the second from the end.
            // A level deeper than the nesting would index before the start and throw.
            var block = nestedBlocks[nestedBlocks.Count - levels];

            // Break adds flow to the block's exit; continue adds it to the loop's start. A copy is
            // stored because the current flow keeps changing after the jump.
            if (x.Type == JumpStmt.Types.Break)
                block.AddSinkDataFlow(x, CurrentDataFlow.CreateCopy());
            else
                block.AddSourceDataFlow(x, CurrentDataFlow.CreateCopy());
        }

        public override void VisitIfStmt(IfStmt x)
        {
            // Merge branches later
            List<TDataFlow> branches = new List<TDataFlow>(x.Conditions.Count + 1);
            // This is true when the last branch has a condition, so there is no else and the flow
            // that skips every condition must also reach the end.
            bool noElse = x.Conditions.Last().Condition != null;

            if (noElse)
                branches.Add(CurrentDataFlow.CreateCopy());

            // Each of the branches has different incoming data flow
            // (When we don't have many branches we will be fine)
            // cond2 and cond3 should have the same incoming data flow p1
            // if (cond1) { a = 3; }
            // else if (cond2) { b = 4; }
            // else { c = 5; }

            for (int i = 0; i < x.Conditions.Count; i++)
            {
                var branch = x.Conditions[i];

                if (branch.Condition != null)
                    branch.Condition.VisitMe(this);
                // The copy holds the state after the condition, so the next condition starts from
                // the state where this one was false.
                TDataFlow afterCondFlow = CurrentDataFlow.CreateCopy();
                branch.Statement.VisitMe(this);
                // The last branch's result is not merged in the loop below; it stays as
                // CurrentDataFlow and the other branches are merged into it.
                branches.Add(CurrentDataFlow);
                if (i < x.Conditions.Count - 1)
                    CurrentDataFlow = afterCondFlow;
                else
                    afterCondFlow.Dispose();
            }

            for (int i = 0; i < branches.Count - 1; i++)
            {
                dataFlowOperations.Merge(CurrentDataFlow, branches[i]);
                branches[i].Dispose();
            }
        }

        /// <summary>
        /// Visits the conditions, the body and then the actions of a loop in passes. Each pass starts
        /// from the flow entering the loop merged with the flows that came back from the earlier
        /// passes. Passes stop when no variable read in a pass was changed by it, when the start flow
        /// no longer grows, or after <see cref="Threshold"/> passes. The flow after the loop merges,
        /// from the last pass, the flow where the conditions fail, the flow coming back and the
        /// breaks; a loop with no condition is left only by its breaks.
        /// </summary>
        private void VisitLoop(LangElement loop, Statement body, IList<Expression> condExprs, IList<Expression> actionExprs)
        {
            TDataFlow inputFlow = CurrentDataFlow;
            TDataFlow startFlow = inputFlow;
            for (int pass = 1; ; pass++)
            {
                var block = new BlockStructure<TDataFlow>(startFlow);
                nestedBlocks.Add(block);

                CurrentDataFlow = startFlow.CreateCopy();
                CurrentDataFlow.ResetHasChanges();
                foreach (var e in condExprs)
                    e.VisitMe(this);
                TDataFlow condFailedFlow = CurrentDataFlow.CreateCopy();

                body.VisitMe(this);

                // A continue goes on to the actions, like the end of the body.
                if (block.HasSourceDataFlows)
                    foreach (var flow in block.SourceDataFlows)
                        dataFlowOperations.Merge(CurrentDataFlow, flow);
                foreach (var e in actionExprs)
                    e.VisitMe(this);

                nestedBlocks.RemoveAt(nestedBlocks.Count - 1);

                TDataFlow backFlow = CurrentDataFlow;
                TDataFlow nextStartFlow = startFlow.CreateCopy();
                dataFlowOperations.Merge(nextStartFlow, backFlow);

                if (!backFlow.HasChanges || pass == Threshold || dataFlowOperations.AreEqual(nextStartFlow, startFlow))
                {
                    TDataFlow exitFlow = emptyDataFlow.CreateCopy();
                    if (condExprs.Count > 0)
                    {
                        dataFlowOperations.Merge(exitFlow, condFailedFlow);
                        dataFlowOperations.Merge(exitFlow, backFlow);
                    }
                    if (block.HasSinkDataFlows)
                        foreach (var flow in block.SinkDataFlows)
                            dataFlowOperations.Merge(exitFlow, flow);
                    // Reads and writes made before the loop still count for an enclosing loop.
                    exitFlow.MergeChangesFrom(inputFlow);
                    CurrentDataFlow = exitFlow;
                    return;
                }

                startFlow = nextStartFlow;
            }
        }
    }
}
