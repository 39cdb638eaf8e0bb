/*
 * Connects the PHIL type evaluator and the branch evaluator to the framework's worklist analysis
 * over a routine's basic blocks. For each block, StartAnalyzing restarts the evaluator on the
 * block's incoming flow, and each statement is then linearized into it. Edges whose branch
 * expression has no side effects are handed to FastTypesBranchEvaluator, which can narrow types or
 * mark an edge infeasible. The start node gets parameter types from the signature, and static
 * variables are set to AnyType. The static Analyze methods build or reuse the routine context,
 * choose a branch-sensitive or plain worklist, and run it over the flow graph.
 */
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    public class FlowGraphTypeAnalysis : 
        AnalysisWithDataFlowAdapter<BasicBlock, TypesDataFlow, ControlFlowEdge>,
        IBasicBlockAnalysis<TypesDataFlow>
    {
        PhilTypesEvaluator evaluator;
        FastTypesBranchEvaluator branchEvaluator;
        RoutineContext routineContext;

        public FlowGraphTypeAnalysis(RoutineContext routineContext, 
                                                      ITypeTables typeTables,
                                                      TypeAnalysisSettings settings)
        {
            this.routineContext = routineContext;
            evaluator = new PhilTypesEvaluator(routineContext, typeTables, settings);
            // Type hints are always treated as untrusted when branches are evaluated here.
            branchEvaluator = new FastTypesBranchEvaluator(routineContext, typeTables, ignoreTypeHintFlag: true);
        }

        public bool AnnotateBasicBlocks
        {
            get
            {
                return evaluator.Settings.AnnotateBasicBlocks;
            }
        }

        public void StartAnalyzing(TypesDataFlow dataFlow, BasicBlock basicBlock)
        {
            // The factory lets the evaluator make new flows of the right size for this routine's
            // variable count.
            evaluator.Restart(dataFlow, () => new TypesDataFlow(routineContext.VarsCount));
        }

        public void AnalyzeStatement(LangElement statement)
        {
            evaluator.Linearize(statement);
        }

        public override void FlowThrough(TypesDataFlow dataFlow, BasicBlock node)
        {
            this.FlowThroughImpl(dataFlow, node);
        }

        public override bool CanBranchThrough(ControlFlowEdge edge)
        {
            // Mirrors the side-effect check in FastTypesBranchEvaluator.Process, so an edge is
            // only branched through when its condition can be evaluated purely.
            return edge.HasBranchExpression && !edge.ExpressionCanHaveSideEffects;
        }

        public override bool BranchThrough(TypesDataFlow dataFlow, ControlFlowEdge edge)
        {
            return branchEvaluator.Process(dataFlow, edge);
        }

        public override TypesDataFlow GetEmptyDataFlow()
        {
            return new TypesDataFlow(routineContext.VarsCount);
        }

        public override TypesDataFlow GetStartNodeInitialFlow()
        {
            var toReturn = GetEmptyDataFlow();
            var typesInfo = this.routineContext.RoutineTypesInfo;
            var parameters = typesInfo.Signature.FormalParams;
            // Formal parameter i is written to variable slot i, so parameters must occupy the
            // first slots of the routine's variables.
            for (int i = 0; i < parameters.Length; i++)
            {
                toReturn.SetTypeInfo(i, typesInfo.GetParamTypeInfo(i, routineContext.TypeInfoContext));
            }

            var statics = routineContext.GetStaticVariables();
            // Static variables start as AnyType rather than the default value, because their value
            // on entry does not come from this routine's flow.
            foreach (var idx in statics)
            {
                toReturn.SetTypeInfo(idx, ExTypeInfo.AnyType);
            }
            return toReturn;
        }

        public static FlowGraphTypeAnalysis Analyze(RoutineContext ctx, ITypeTables typeTables, TypeAnalysisSettings settings)
        {
            FlowGraphTypeAnalysis typeAnalysis = new FlowGraphTypeAnalysis(ctx, typeTables, settings);
            WorklistAlgorithmBase<BasicBlock, TypesDataFlow> worklistAlgorithm;
            // Only the branched worklist takes ControlFlowEdge as an edge type; the plain worklist
            // is built without it.
            if (settings.BranchSensitiveAnalysis)
            {
                worklistAlgorithm = new SimpleBranchedWorklist<BasicBlock, TypesDataFlow, ControlFlowEdge>(typeAnalysis);
            }
            else
            {
                worklistAlgorithm = new WorklistAlgorithm<BasicBlock, TypesDataFlow>(typeAnalysis);
            }

            worklistAlgorithm.Run(ctx.FlowGraph);
            return typeAnalysis;
        }

        public static FlowGraphTypeAnalysis Analyze(RoutineDecl routine, 
                                          ITypeTables tables,
                                          bool removeDeadCode,
                                          TypeAnalysisSettings settings)
        {
            // A context already cached on the routine is reused as it is, so removeDeadCode and
            // the warning settings only apply when the context is first created.
            var ctx = routine.GenericRoutineDecl.GetRoutineContext();
            if (ctx == null)
            {
                ctx = RoutineContext.Create(routine, tables, new RoutineContext.Settings
                {
                    RecordPositions = settings.WarningsAnalysis,
                    RecordUnusedAnnotations = settings.WarningsAnalysis
                });
                if (removeDeadCode) ctx.FlowGraph.RemoveDeadCode();
                routine.GenericRoutineDecl.SetRoutineContext(ctx);
            }
            return Analyze(ctx, tables, settings);
        }
    }
}
