/*
 * Runs the PHIL type evaluator straight over an AST, without building a control-flow graph, using
 * GraphLessTypesFlow as its data flow. Analyze first preprocesses the code, then hands
 * GraphLessAnalysisVisitor the flow operations, an empty flow and an adapter. The adapter exposes
 * the evaluator as the visitor, and setting CurrentDataFlow restarts the evaluator on the new
 * flow.
 */
using System;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.TypeAnalysis;
using System.Collections.Generic;
using PHP.ControlFlow.Framework;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
	public class GraphLessTypeAnalysis
	{
		PhilTypesEvaluator evaluator;
		FastTypesBranchEvaluator branchEvaluator;
		RoutineContext routineContext;
		DataFlowOperationsAdapter<GraphLessTypesFlow> dfOperationsAdapter;

		AnalysisAdapter analysis;

		public GraphLessTypeAnalysis(RoutineContext routineContext,
		                                          ITypeTables typeTables,
		                                          TypeAnalysisSettings settings)
		{
			this.routineContext = routineContext;
			evaluator = new PhilTypesEvaluator(routineContext, typeTables, settings);
			branchEvaluator = new FastTypesBranchEvaluator(routineContext, typeTables);
			dfOperationsAdapter = new DataFlowOperationsAdapter<GraphLessTypesFlow>();
			this.analysis = new AnalysisAdapter
			                	{
			                		visitor = this.evaluator,
			                		factory = () => new GraphLessTypesFlow(this.routineContext.VarsCount)
			                	};
		}

		/// <summary>
		/// Lets the traversal switch flows: reading CurrentDataFlow returns the evaluator's flow,
		/// and writing it calls Restart with a factory for new flows.
		/// </summary>
		private class AnalysisAdapter : IGraphLessAnalysis<GraphLessTypesFlow>
		{
			public PhilTypesEvaluator visitor;
			public Func<GraphLessTypesFlow> factory;

			public GraphLessTypesFlow CurrentDataFlow
			{
				get
				{
					// The cast assumes the evaluator was only ever restarted with
					// GraphLessTypesFlow instances.
					return (GraphLessTypesFlow)visitor.DataFlow;
				}
				set
				{
					visitor.Restart(value, factory);
				}
			}

			public PhilVisitor Visitor
			{
				get
				{
					return visitor;
				}
			}
		}

		public void Analyze(LangElement code)
		{
			PhilVisitor.Preprocess(code, routineContext);
			var emptyFlow = GetEmptyFlow();
			var traverser = new GraphLessAnalysisVisitor<GraphLessTypesFlow>(dfOperationsAdapter, emptyFlow, analysis);
			// The traversal starts from a copy that shares the empty flow's array until one of the
			// two is written.
			traverser.Analyze(code, emptyFlow.CreateCopy());
		}

		public void Analyze(IList<Statement> code)
		{
			// Every statement is preprocessed before any is analyzed.
			foreach (var x in code) PhilVisitor.Preprocess(x, routineContext);
			var emptyFlow = GetEmptyFlow();
			var traverser = new GraphLessAnalysisVisitor<GraphLessTypesFlow>(dfOperationsAdapter, emptyFlow, analysis);
			traverser.Analyze(code, emptyFlow.CreateCopy());
		}

		private GraphLessTypesFlow GetEmptyFlow()
		{
			return new GraphLessTypesFlow(routineContext.VarsCount);
		}
	}
}
