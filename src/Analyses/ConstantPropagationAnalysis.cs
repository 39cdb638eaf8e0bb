/*
 * Runs constant propagation over a routine's flow graph with the worklist algorithm, seeding the
 * start block and delegating each block's work to one shared ConstantPropagator.
 */
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core.AST;

namespace PHP.ControlFlow.Analyses
{
    public class ConstantPropagationAnalysis : AnalysisWithDataFlowAdapter<BasicBlock, ConstantPropagationDataFlow>
    {
        private ITypeTables tables;
        private RoutineContext routineContext;

        public ConstantPropagationAnalysis(ITypeTables tables, RoutineContext routineContext)
        {
            this.tables = tables;
            this.routineContext = routineContext;
            // The propagator is created once and reused for every block the worklist visits.
            Propagator = new ConstantPropagator(tables, routineContext);
        }

        public ConstantPropagator Propagator { get; private set; }

        public void Analyze()
        {
            var driver = new WorklistAlgorithm<BasicBlock, ConstantPropagationDataFlow>(this);
            driver.Run(routineContext.FlowGraph);
        }

        public override ConstantPropagationDataFlow GetStartNodeInitialFlow()
        {
            var dataFlow = GetEmptyDataFlow();

            // add all formal params as NotAConstant
            Signature sig = routineContext.RoutineTypesInfo.Signature;
            // Parameter values come from callers, so marking them NotAConstant keeps any read of a
            // parameter from being folded into a constant.
            foreach (var param in sig.FormalParams)
            {
                dataFlow.SetValue(param.Name, routineContext, ExpressionValue.NotAConstant);
            }

            return dataFlow;
        }

        public override ConstantPropagationDataFlow GetEmptyDataFlow()
        {
            return new ConstantPropagationDataFlow(routineContext);
        }

        public override void FlowThrough(ConstantPropagationDataFlow dataFlow, BasicBlock node)
        {
            // Reset gets the incoming data flow before Linearize walks the block's statements;
            // swapping the two would process the block against the previously set flow.
            Propagator.Reset(dataFlow);
            Propagator.Linearize(node);
        }

    }
}
