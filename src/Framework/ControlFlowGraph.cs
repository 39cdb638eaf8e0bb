/*
 * Builds a control flow graph of basic blocks from a PHP syntax tree and can prune the parts that
 * cannot be reached. Each Construct method creates an empty graph and runs the nested CFGVisitor.
 * The visitor keeps a current block, appends elements to it, splits it at branches, loops, jumps,
 * labels and try statements, and links gotos to their labels after the walk. Empty unpinned blocks
 * are dropped as the walk leaves them, and their predecessors are relinked. RemoveDeadCode then
 * marks branch edges that a constant condition can never take, reorders the blocks, and moves
 * trailing unreachable blocks into DeadBlocks.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Framework
{
    /// <summary>
    /// Control flow graph that consists of basic blocks and edges between them.
    /// It models the flow of PHP units (classes, interfaces, traits, routines)
    /// as well as the global code of source files.
    /// </summary>
	[Serializable]
	public sealed class ControlFlowGraph : IGraph<BasicBlock>
	{
		/// <summary>
		/// Blocks in graph order. After PostOrderNodes, each block's Index equals its position
		/// here, and GetDotGraph and ToString number nodes by this position.
		/// </summary>
		private readonly List<BasicBlock> blocks = new List<BasicBlock>();

        /// <summary>
        /// CFG nodes that are not reachable from start and were removed
        /// from the graph.
        /// </summary>
        private List<BasicBlock> deadBlocks;
        /// <summary>
        /// Entry block, set only by the visitor's VisitMethodBody, which pins it so the removal
        /// helpers never drop it.
        /// </summary>
        private BasicBlock start;

        /// <summary>
        /// Caches the block ordering. PostOrderNodes does nothing while this is true, and
        /// AddBasicBlock and StructureUpdated clear it.
        /// </summary>
        private bool hasPostOrder = false;

        #region GraphConstruction

        /// <summary>
        /// Graphs are made only through the Construct methods, which fill them by running
        /// CFGVisitor.
        /// </summary>
        private ControlFlowGraph()
		{
            
		}

        BasicBlock IGraph<BasicBlock>.StartNode
        {
            get { return this.Start; }
        }

        IList<BasicBlock> IGraph<BasicBlock>.Nodes
        {
            get { return this.blocks; }
        }

        /// <summary>
        /// Public entry to the ordering done by PostOrderNodes. Repeated calls do nothing until the
        /// structure is marked updated.
        /// </summary>
        public void OrderNodes()
        {
            this.PostOrderNodes();
        }

        /// <summary>
        /// Flow control graph basic blocks. Blocks do not have to be
        /// in a one-to-one correspondence with declarations--a block
        /// might not have a declaration (declaration-free code) and
        /// data-flow graphs of types have multiple declarations.
        /// </summary>
        public IList<BasicBlock> Blocks
	    {
	        // Returns the live list itself, so changes made through it do not reset the ordering
	        // cache.
	        get { return this.blocks; }
	    }

	    /// <summary>
        /// True if there are any nodes that are not reachable
        /// from start.
        /// </summary>
        public bool HasDeadBlocks
        {
            // Reads the field rather than DeadBlocks, so checking does not allocate the list.
            get { return deadBlocks != null && deadBlocks.Any(); }
        }

        /// <summary>
        /// CFG nodes that are not reachable from start and were removed
        /// from the graph. 
        /// </summary>
        public List<BasicBlock> DeadBlocks
        {
            get
            {
                // Created on first read, so callers get a list even when RemoveDeadCode found
                // nothing.
                if (deadBlocks == null) deadBlocks = new List<BasicBlock>();
                return this.deadBlocks;
            }
        }

        /// <summary>
        /// The entry node of the graph.
        /// </summary>
        public BasicBlock Start
        {
            get { return this.start; }
        }

        /// <summary>
        /// The graphs exit node.
        /// </summary>
        public BasicBlock Exit { get; private set; }

	    /// <summary>
	    /// Runs the visitor over any element, then links recorded gotos to their labels. When the
	    /// element is global code, VisitMethodBody has already patched and cleared the labels, so
	    /// this second patch does nothing.
	    /// </summary>
	    public static ControlFlowGraph Construct(LangElement element)
		{
			ControlFlowGraph graph = new ControlFlowGraph();
			CFGVisitor visitor = new CFGVisitor(graph);

			element.VisitMe(visitor);
		    visitor.PatchGotos(); 

		    return graph;
		}

        /// <summary>
        /// No PatchGotos call follows the visit here, because VisitGlobalCode runs VisitMethodBody,
        /// which patches gotos itself.
        /// </summary>
        public static ControlFlowGraph Construct(GlobalCode code)
        {
            ControlFlowGraph graph = new ControlFlowGraph();
            CFGVisitor visitor = new CFGVisitor(graph);
            code.VisitMe(visitor);

            return graph;
        }

        /// <summary>
        /// Builds the graph of a routine body directly; VisitMethodBody creates the start and exit
        /// blocks and patches gotos.
        /// </summary>
        public static ControlFlowGraph Construct(IList<Statement> body)
        {
            ControlFlowGraph graph = new ControlFlowGraph();
            new CFGVisitor(graph).VisitMethodBody(body);

            return graph;
        }

        /// <summary>
        /// Returns true when at least one unreachable block was moved to DeadBlocks; graphs with at
        /// most one block are left alone. Each dead block that holds statements gives one DeadCode
        /// warning at the span of its first statement, but only when a sink is given. A null
        /// routine reports with the default RoutineDecl value.
        /// </summary>
        public bool RemoveDeadCode(RoutineDecl? routine = null, IWarningSink warningSink = null)	
	    {
            if (blocks.Count <= 1) return false;

            //optimize away dead branches
            foreach(BasicBlock block in blocks)
            {
                foreach (var e in block.Next)
                {
                    // An edge is dead when its branch condition has a known constant value whose
                    // truth equals the edge's Negation flag. For example, a condition that is
                    // always true makes the negated (else) edge dead. An unknown value never
                    // matches.
                    if (e.HasBranchExpression && Object.Equals(IsTrue(ExpressionValue.GetValue(e.BranchExpression)), e.Negation))
                    {
                        // Dead edges change reachability, so the cached ordering is dropped and
                        // PostOrderNodes recomputes it below.
                        StructureUpdated();
                        e.IsDeadEdge = true;
                    }
                }
            }

            //get blocks that are unreachable
            BasicBlock deadBlock = null;
            // The result is used as the count of unreachable blocks at the tail of blocks. It is 0
            // when an ordering is still cached, so a repeat call that finds no new dead edges
            // removes nothing.
            int deadBlocksNum = this.PostOrderNodes();
            bool removedBlocks = deadBlocksNum > 0;
                
            //because we structured this such that unreachable blocks come after exit
            //when taking blocks in the reverse post order
            while (deadBlocksNum > 0)
            {
                // Blocks are taken from the end one at a time. For example, a count of 2 moves the
                // last two blocks, last one first, into deadBlocks.
                deadBlock = blocks.Last();
                if (deadBlock.Statements.Any() && warningSink != null)
                {
                    warningSink.Report(new Warning(AnalysisWarnings.DeadCode, routine.GetValueOrDefault(), deadBlock.Statements.First().Span));
                }
                deadBlock.IsDeadCode = true;
                if (deadBlocks == null) deadBlocks = new List<BasicBlock>();
                deadBlocks.Add(deadBlock);
                blocks.RemoveLast();
                deadBlocksNum--;
            }

            return removedBlocks;
        }

        /// <summary>
        /// The truth of a constant number or string as PHP converts it: 0, 0.0, "" and "0" are
        /// false. Other values (null and NotAConstant among them) are returned as they are.
        /// </summary>
        private static object IsTrue(object value)
        {
            // Only the two exact strings count as false: "0" and "" give false, while "0.0" and
            // "a" give true.
            if (value is string) return (string)value != "" && (string)value != "0";
            // All three numeric types are compared as doubles, so 0, 0L and 0.0 give false and -1
            // gives true. Booleans fall through unchanged, and they still compare correctly with
            // the Negation flag.
            if (value is int || value is long || value is double) return Convert.ToDouble(value) != 0;
            return value;
        }

        /// <summary>
        /// Returns 0 without reordering when an ordering is cached or when there is at most one
        /// block; the second case does not set the cache flag.
        /// </summary>
        private int PostOrderNodes()
		{
			if (this.hasPostOrder)
				return 0;

			if (this.Blocks.Count <= 1)
				return 0;

            // Numbering is done both before and after the reorder: before, so Index matches list
            // position when Reorder runs on this graph; after, so it matches the new positions.
            for (int i = 0; i < blocks.Count; i++)
            {
                blocks[i].Index = i;
            }

			int result = ReversePostOrder.Reorder(this);

            for (int i = 0; i < blocks.Count; i++)
            {
                blocks[i].Index = i;
            }

            this.hasPostOrder = true;

			return result;
		}

        #endregion GraphConstruction

        /// <summary>
        /// Produces Graphviz dot text with one box per block, labelled with the block's source
        /// text. Each live edge runs top to bottom and carries its condition, prefixed with NOT on
        /// negated edges.
        /// </summary>
        public string GetDotGraph(SourceUnit sourceUnit)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("digraph flow {");
            sb.AppendLine("\t node[shape=box]");
            sb.AppendLine("\t graph[rankdir=\"TB\", concentrate=true];");
            sb.AppendLine("\t edge[headport=n, tailport=s];");

            for (int i = 0; i < blocks.Count; i++)
            {
                // Block text may span several lines. Newlines are escaped so each Graphviz label
                // stays on one line, and quotes so that they do not end the label.
                sb.AppendFormat("\t{0} [label=\"{1}\"]\n", i, blocks[i].ToString(sourceUnit).Replace("\"", "\\\"").Replace("\n", "\\n"));
            }

            for (int source = 0; source < blocks.Count; source++)
            {
                // Dead edges are left out: their targets may have been removed as dead code.
                foreach (var edge in blocks[source].Next.Where(e => !e.IsDeadEdge))
                {
                    string label = "";
                    if(edge.HasBranchExpression)
                    {
                        // Example: a negated edge on $a > 1 gets label="NOT $a > 1". Edges without
                        // a condition get an empty attribute list.
                        label = String.Format("label=\"{0}{1}\"", edge.Negation? "NOT ": "", edge.BranchExpression.GetSource(sourceUnit).Replace("\"", "\\\""));
                    }

                    // Targets are numbered by a linear IndexOf search, which gives -1 for a target
                    // not in blocks.
                    sb.AppendFormat("\t{0} -> {1} [{2}]\n", source, blocks.IndexOf(edge.Target), label);
                }
            }

            sb.AppendLine("}");

            return sb.ToString();
        }

        /// <summary>
        /// Plain text dump: every edge as "i -&gt; j" by list position, dead edges included, then
        /// each block's text under a nodeN heading.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < blocks.Count; i++)
            {
                foreach (var e in blocks[i].Next)
                {
                    result.AppendFormat("{0} -> {1}\n", i, blocks.IndexOf(e.Target));
                }
            }

            result.AppendLine();
            for (int i = 0; i < blocks.Count; i++)
            {
                result.AppendFormat("node{0}\n{1}\n\n", i, blocks[i].ToString());
            }

            return result.ToString();
        }

        /// <summary>
        /// To be called when nodes were added to or removed from the graph.
        /// Post-order numbering will be computed on the next use.
        /// </summary>
        public void StructureUpdated()
        {
            this.hasPostOrder = false;
        }

	    /// <summary>
	    /// Adding any block invalidates the cached ordering.
	    /// </summary>
	    internal void AddBasicBlock(BasicBlock block) 
        {
            this.blocks.Add(block);
            this.hasPostOrder = false;
        }

        /// <summary>
        /// Walks the syntax tree with current as the block that receives the next element.
        /// Branches, loops and jumps end current by adding edges, then move current to a new or
        /// existing block; after a jump, current is a fresh block with no predecessors. Two stacks
        /// track the enclosing break/continue targets and try handlers, and labels collects gotos
        /// for PatchGotos.
        /// </summary>
        private sealed class CFGVisitor : HierarchicalVisitorNoDecl
        {
            #region Fields & Properties
            /// <summary>
            /// Marker stored in BasicBlock.Tag. IsPinned treats any non-null Tag as pinned, so a
            /// Tag set elsewhere also pins.
            /// </summary>
            private static readonly object IsPinnedTag = new object();
            private ControlFlowGraph graph;
            /// <summary>
            /// Null while a switch sets up its first case block, and after PatchGotos.
            /// </summary>
            private BasicBlock current;
            /// <summary>
            /// Shared exit for return, exit and uncaught throw. VisitLoop and VisitDoLoop declare a
            /// local named exit that hides it.
            /// </summary>
            private BasicBlock exit;
            /// <summary>
            /// Keyed by label name. A goto may appear before its label, because edges are added
            /// only in PatchGotos.
            /// </summary>
            private IDictionary<string, LabelAndGotos> labels = new Dictionary<string, LabelAndGotos>();
            /// <summary>
            /// Innermost loop or switch on top. Enumerating the stack starts at the top, and break
            /// N relies on that.
            /// </summary>
            private Stack<BreakAndContinueTargets> currentBreakTarget = new Stack<BreakAndContinueTargets>();
            /// <summary>
            /// Enclosing try statements, innermost on top; each element in a try body is linked to
            /// their handlers.
            /// </summary>
            private Stack<CatchesList> currentTry = new Stack<CatchesList>();
            #endregion

            public CFGVisitor(ControlFlowGraph graph)
            {
                this.graph = graph;
            }

            

            /// <summary>
            /// Adds an edge from every recorded goto block to its label's block. FlowFromCurrent
            /// may then drop an empty unpinned goto block and link its predecessors straight to the
            /// label. Leaves current null and empties labels, so a second call does nothing.
            /// </summary>
            public void PatchGotos()
            {
                foreach (KeyValuePair<string, LabelAndGotos> pair in labels)
                {
                    foreach (var block in pair.Value.GotoBlocks)
                    {
                        current = block;
                        FlowFromCurrent(pair.Value.LabelBlock, null);
                    }
                }

                labels.Clear();
            }

            #region General Statements

            public override void VisitElement(LangElement element)
            {
                // Each element becomes one statement of the current block. Inside a try,
                // ConnectToCatches then moves current to a new block.
                current.Statements.Add(element);
                ConnectToCatches();
            }

            #endregion
            
            #region Special Elements and Cases: GlobalStmt, StaticStmt, LabelStmt, GotoStmt, ForeachStmt, SwitchStmt, SwitchItem, JumpStmt

            /// <summary>
            /// Global and static declarations skip ConnectToCatches, so inside a try they neither
            /// gain handler edges nor split the block.
            /// </summary>
            public override void VisitGlobalStmt(GlobalStmt x)
            {
                current.Statements.Add(x);
            }

            public override void VisitStaticStmt(StaticStmt x)
            {
                current.Statements.Add(x);
            }

            public void VisitMethodBody(IList<Statement> body)
            {
                // The start block is pinned, so the removal helpers never drop it, even when it is
                // empty.
                this.current = this.graph.start = BasicBlock.Create(graph);
                PinBlock(graph.start);

                // Exit is created up front so that returns can target it; below it is removed or
                // replaced.
                this.exit = BasicBlock.Create(graph);

                VisitStatementList(body);

                if (current != null)
                {
                    // Falls through from the last block to exit.
                    current.AddNext(exit);
                }

                // Drops a trailing empty block that has at most one predecessor, which then flows
                // to exit directly.
                if (!IsPinned(current) && current != graph.start && !current.Statements.Any() && current.Previous.Count <= 1)
                {
                    // Example: after a trailing return, current is a fresh empty block with no
                    // predecessors, so it is removed here.
                    RemoveNodeFromGraph(current);
                }

                // No predecessors means no edge reaches exit, as when every path loops forever, so
                // Exit is null. A single predecessor whose only successor is exit becomes Exit
                // itself. Example: the body "a; b;" is one start block with one edge to exit, so
                // start becomes Exit.
                if(exit.Previous.Count == 0)
                {
                    RemoveNodeFromGraph(exit);
                    graph.Exit = null;
                }
                else if(exit.Previous.Count == 1 && exit.Previous[0].Source.Next.Count == 1)
                {
                    graph.Exit = exit.Previous[0].Source;
                    RemoveNodeFromGraph(exit);
                }
                else
                {
                    graph.Exit = exit;
                }


                // Gotos are linked last, once every label block is known.
                PatchGotos();
            }

            public override void VisitGlobalCode(GlobalCode x)
            {
                VisitMethodBody(x.Statements);
            }

            public override void VisitLabelStmt(LabelStmt x)
            {
                // A label starts a new block so that gotos can enter at that point; an empty
                // current is reused as the label block instead.
                FlowFromCurrentToNewBlock();

                var label = GetLabel(x.Name.Value);
                // A repeated label name replaces the earlier block, and all its gotos, including
                // earlier ones, are patched to the last block.
                label.LabelBlock = current;

                // Pinned so that later removal of empty blocks cannot drop a goto target before
                // PatchGotos runs.
                PinBlock(current);
            }

            public override void VisitGotoStmt(GotoStmt x)
            {
                LabelAndGotos label = GetLabel(x.LabelName.Value);
                // The goto statement itself is not added to the block; only the block is recorded
                // as a source for PatchGotos.
                label.GotoBlocks.Add(current);

                // Code after a goto starts in a block with no predecessors. A label right after
                // the goto reuses this empty block.
                current = BasicBlock.Create(graph);
            }

            public override void VisitIfStmt(IfStmt x)
            {
                VisitConditionalStatements(x.Conditions);
            }

            /// <summary>
            /// Lays out all case bodies first, in source order with fall-through edges. It then
            /// builds a chain of test blocks from the switch input: each case test branches to its
            /// body or to the next test, and the last test falls to the default body or past the
            /// switch. The position of the default item does not change the test order.
            /// </summary>
            public override void VisitSwitchStmt(SwitchStmt x)
            {
                x.SwitchValue.VisitMe(this); //may contain function calls

                BasicBlock switchInput = current;
                BasicBlock switchExit = BasicBlock.Create(graph);

                // Inside a switch, break and continue both leave to switchExit.
                currentBreakTarget.Push(new BreakAndContinueTargets(switchExit, switchExit));
                var beginnings = new List<BasicBlock>(x.SwitchItems.Length);

                BasicBlock defaultCaseBlock = null;
                // Null means no case body precedes the item, so the first case block gets no
                // fall-through edge.
                current = null;
                
                foreach (var item in x.SwitchItems)
                {
                    BasicBlock caseBlock = BasicBlock.Create(graph);

                    if (item is DefaultItem)
                    {
                        defaultCaseBlock = caseBlock;
                        PinBlock(defaultCaseBlock);
                    }

                    if (current != null)
                    {
                        // Fall-through from the previous body. After a break, current is an empty
                        // block with no predecessors, which FlowFromCurrent drops, so no
                        // fall-through path remains.
                        FlowFromCurrent(caseBlock, caseBlock);
                    }

                    // Pinned because the test edges added later must still find these blocks.
                    PinBlock(caseBlock);
                    current = caseBlock;
                    beginnings.Add(current);
                    VisitStatementList(item.Statements);
                }

                if (current != null)
                {
                    FlowFromCurrent(switchExit, switchExit);
                }
                int casesToProcess;

                // Number of case tests to build: every item except a default.
                casesToProcess = x.SwitchItems.Length;
                if(defaultCaseBlock != null) casesToProcess--;

                current = switchInput;
                // Without any case test, the input goes straight to the default body or out.
                if (casesToProcess == 0) current.AddNext(defaultCaseBlock ?? switchExit);
                for (int index = 0; index < x.SwitchItems.Length; index++)
                {
                    CaseItem caseItem = x.SwitchItems[index] as CaseItem;
                    if(caseItem != null)
                    {
                        // The case value is appended to the current test block before the branch
                        // on it.
                        caseItem.CaseVal.VisitMe(this);


                        BasicBlock nextTest = null;
                         // The false edge of the last test goes to the default body if there is
                         // one, else to switchExit. Example: case 1, case 2, default gives input
                         // to body0 or test2, then test2 to body1 or default.
                         if(casesToProcess == 1)
                         {
                             nextTest = defaultCaseBlock ?? switchExit;
                         }
                         else
                         {
                             nextTest = BasicBlock.Create(graph);
                         }

                         // The branch condition pairs the case value with the switch value.
                         CaseBranchExpression cond = new CaseBranchExpression(caseItem.CaseVal,x.SwitchValue);
                        BranchFromCurrent(cond, beginnings[index], nextTest);

                        current = nextTest;
                        casesToProcess--;
                    }
                }

                currentBreakTarget.Pop();
                // Code after the switch continues in switchExit.
                current = switchExit;
            }

            public override void VisitJumpStmt(JumpStmt x)
            {
                // The returned expression is appended before the return itself, so the block holds
                // both, in that order.
                if (x.Type == JumpStmt.Types.Return)
                {
                    if (x.Expression != null)
                    {
                        //may contain function calls
                        x.Expression.VisitMe(this);
                    }

                    VisitElement(x);
                    // A return ends at the shared exit, and the code after it goes to a new block
                    // with no predecessors.
                    FlowFromCurrent(exit, BasicBlock.Create(graph));
                }
                else
                {
                    VisitBreakOrContinue(x);
                }
            }

		    /// <summary>
		    /// Handled like return: the result expression, then the exit expression itself, then an
		    /// edge to the shared exit.
		    /// </summary>
		    public override void VisitExitEx(ExitEx x)
		    {
                //may contain function calls
                if (x.ResulExpr != null)
                {
                    x.ResulExpr.VisitMe(this);
                }
                
                VisitElement(x);
                FlowFromCurrent(exit, BasicBlock.Create(graph));
		    }

            /// <summary>
            /// Inside a try, VisitElement has already linked the throw's block to the handlers and
            /// moved current to an empty successor. The throw counts as caught when any enclosing
            /// try has a catch for the unqualified name Exception; the thrown expression itself is
            /// not examined.
            /// </summary>
            public override void VisitThrowStmt(ThrowStmt x)
            {
                VisitElement(x);
                bool caught = false;
                foreach (var list in currentTry)
                {
                    if (list.Catches(x.Expression))
                    {
                        caught = true;
                    }
                }
                if (caught)
                {
                    // Caught: the empty successor has one predecessor and no successors, so it is
                    // dropped unless pinned, and the code after the throw starts unreachable.
                    this.CreateNewDisconnectedCurrent();
                }
                else
                {
                    // Uncaught: an edge to exit is added. Inside a try, the empty block in between
                    // is then removed, which links the throw block to exit.
                    FlowFromCurrent(this.exit, BasicBlock.Create(graph));
                }
            }

		    /// <summary>
		    /// A literal level picks one target, and 0 or a missing level means 1. Example: break 2
		    /// inside a switch inside a loop skips the switch entry and leaves to the loop's exit.
		    /// A level deeper than the nesting gives no edge. The jump statement itself is never
		    /// added to a block.
		    /// </summary>
		    private void VisitBreakOrContinue(JumpStmt x)
            {
                int nestingLevel;
                if (x.Expression is IntLiteral || x.Expression == null)
                {
                    nestingLevel = 1;
                    if (x.Expression != null)
                    {
                        nestingLevel = ((IntLiteral)x.Expression).Value;
                    }

                    if (nestingLevel == 0)
                        nestingLevel = 1;

                    BreakAndContinueTargets target = currentBreakTarget.Skip(nestingLevel - 1).FirstOrDefault();
                    if (target == null)
                    {
                        CreateNewDisconnectedCurrent(); //syntax error: break from outside a loop, but keep the node for the sake of correctness
                        return;
                    }

                    if (x.Type == JumpStmt.Types.Break)
                    {
                        FlowFromCurrent(target.BreakTarget, BasicBlock.Create(graph));
                    }
                    else
                    {
                        FlowFromCurrent(target.ContinueTarget, BasicBlock.Create(graph));
                    }
                }
                else
                {
                    //may contain function calls
                    x.Expression.VisitMe(this);

                    IEnumerable<BasicBlock> targets;
                    if (x.Type == JumpStmt.Types.Break)
                    {
                        targets = currentBreakTarget.Select(b => b.BreakTarget);
                    }
                    else
                    {
                        targets = currentBreakTarget.Select(b => b.ContinueTarget);
                    }

                    // A computed level cannot be resolved, so the block gets an edge to the
                    // matching target of every enclosing construct.
                    foreach (BasicBlock t in targets)
                    {
                        current.AddNext(t);
                    }

                    //conservative
                    CreateNewDisconnectedCurrent();
                }
            }

            #endregion

            #region Loops: ForeachStmt, ForStmt, WhileStmt

            /// <summary>
            /// Rewrites foreach as a loop over synthetic elements. The rewind goes into the current
            /// block, the condition is ForeachValid and the action is ForeachMoveNext. Each
            /// iteration's body starts with ForeachCurrent, then ForeachKey when there is a key
            /// variable, then the original body. The synthetic statements carry an empty span.
            /// </summary>
            public override void VisitForeachStmt(ForeachStmt x)
            {
                current.Statements.Add(new ForeachRewind(x));

                var block = new List<Statement>(3);
                block.Add(new ExpressionStmt(default(Span), new ForeachCurrent(x)));

                if (x.KeyVariable != null)
                {
                    block.Add(new ExpressionStmt(default(Span), new ForeachKey(x)));
                }

                block.Add(x.Body);

                var action = new List<Expression>() {new ForeachMoveNext(x)};
                var cond = new List<Expression>() {new ForeachValid(x)};

                VisitLoop(action, cond, new BlockStmt(default(Span), block));
            }

            public override void VisitForStmt(ForStmt x)
            {
                // Initializers run once, in the block before the loop.
                VisitExpressionList(x.InitExList);
                VisitLoop(x.ActionExList, x.CondExList, x.Body);
            }

            /// <summary>
            /// Shared builder for for, while and foreach. The preceding block flows to condBlock,
            /// which branches to body_BB or exit. The end of the body flows back to condBlock,
            /// through continueBlock and the action list when there is one. continue targets
            /// continueBlock and break targets exit, matching the constructor's (continue, break)
            /// order.
            /// </summary>
            private void VisitLoop(IList<Expression> actionList, IList<Expression> condExList, Statement body)
            {
                BasicBlock condBlock = BasicBlock.Create(graph); // the loop condition (end)
                // Without action expressions, continue jumps straight to the condition.
                BasicBlock continueBlock = condBlock;
                if (actionList != null && actionList.Any())
                {
                    continueBlock = BasicBlock.Create(graph);
                }

                BasicBlock body_BB = BasicBlock.Create(graph); // the loop body
                BasicBlock exit = BasicBlock.Create(graph); // exit
                // Pinned so that the empty-block removal cannot drop the body entry that the
                // condition edge targets.
                PinBlock(body_BB);
                currentBreakTarget.Push(new BreakAndContinueTargets(continueBlock, exit));


                FlowFromCurrent(condBlock, condBlock);

                current = condBlock;
                // All condition expressions are appended, but only the last one decides the
                // branch, as in PHP's comma-separated for conditions.
                VisitExpressionList(condExList);

                if (condExList == null || condExList.None())
                {
                    // With no condition the body is always entered, and exit gets predecessors
                    // only from break.
                    current.AddNext(body_BB);
                }
                else
                {
                    BranchFromCurrent(condExList.Last(), body_BB, exit);
                }

                current = body_BB;
                body.VisitMe(this);

                BreakAndContinueTargets breakAndContinueTargets = currentBreakTarget.Pop();
                if (actionList != null && actionList.Any())
                {

                    // continueBlock is kept only when some continue reached it; the body's end
                    // then joins it and the actions go there. Otherwise it is removed and the
                    // actions are appended to the body's last block.
                    if (breakAndContinueTargets.ContinueTarget.Previous.Any())
                    {
                        FlowFromCurrent(continueBlock, continueBlock);
                    }
                    else
                    {
                        RemoveNodeFromGraph(continueBlock);
                    }

                    VisitExpressionList(actionList);
                }

                // Back edge. It comes from whichever block the body or action list ended in, which
                // may be an empty block left after a trailing jump.
                current.AddNext(condBlock); // backward jump (iteration or loop end) 

                current = exit;
            }

            /// <summary>
            /// Do-while: the body is entered once without a test, then the condition branches back
            /// to the loop head or on to exit. An empty current block is reused as the head instead
            /// of a new one.
            /// </summary>
            private void VisitDoLoop(Expression condEx, Statement body)
            {
                BasicBlock loop_BB;
                bool hasPrecedingBlock = false;

                if (!current.Statements.Any())
                {
                    loop_BB = current;
                    hasPrecedingBlock = true;
                }
                else
                {
                    loop_BB = BasicBlock.Create(graph);
                }

                BasicBlock exit = BasicBlock.Create(graph); // exit
                BasicBlock continueBlock = BasicBlock.Create(graph);
                // Here continue leads to a block placed before the condition, so a continue still
                // evaluates it. The block is removed when no continue reaches it.
                this.currentBreakTarget.Push(new BreakAndContinueTargets(continueBlock, exit));
                PinBlock(loop_BB);

                if (!hasPrecedingBlock)
                {
                    FlowFromCurrent(loop_BB, loop_BB);
                }

                current = loop_BB; // do-while does not create a new scope

                body.VisitMe(this);

                BreakAndContinueTargets targets = currentBreakTarget.Pop();
                if (targets.ContinueTarget.Previous.Any())
                {
                    FlowFromCurrent(continueBlock, continueBlock);
                }
                else
                {
                    RemoveNodeFromGraph(continueBlock);
                }

                condEx.VisitMe(this);
                // Back edge to the pinned loop head when the condition is true, exit when it is
                // false.
                BranchFromCurrent(condEx, loop_BB, exit); // backward jump

                current = exit;
            }

            public override void VisitWhileStmt(WhileStmt x)
            {
                if (x.LoopType == WhileStmt.Type.Do)
                {
                    VisitDoLoop(x.CondExpr, x.Body);
                }
                else
                {
                    List<Expression> condList = new List<Expression>();
                    condList.Add(x.CondExpr);

                    VisitLoop(null, condList, x.Body);
                }
            }
            
            #endregion

            #region Exceptions: TryStmt, ThrowStmt

            public override void VisitTryStmt(TryStmt x)
            {
                // One block per catch clause; a missing catch array gives none.
                BasicBlock[] catchBlocks = new BasicBlock[x.Catches != null ? x.Catches.Length : 0];

                bool hasGenericExceptionCatch = false;
                for (int i = 0; i < catchBlocks.Length; i++)
                {
                    catchBlocks[i] = BasicBlock.Create(graph);
                    // Only a catch naming exactly Exception, with no namespace parts, sets this
                    // flag, and VisitThrowStmt relies on it.
                    hasGenericExceptionCatch |= x.Catches[i].ClassName.QualifiedName.Equals(new QualifiedName(new Name("Exception"), Name.EmptyNames));
                }

                BasicBlock finallyBlock = null;
                if(x.FinallyItem != null)
                {
                    finallyBlock = BasicBlock.Create(graph);
                    // Pinned so it survives as a join point even while empty.
                    PinBlock(finallyBlock);
                }

                // While the try body is visited, each element inside it gets edges to these catch
                // blocks and to the finally block.
                currentTry.Push(new CatchesList(catchBlocks, hasGenericExceptionCatch, finallyBlock));
                VisitStatementList(x.Statements);
                currentTry.Pop();

                BasicBlock exit;
                // With a finally, no edge from the try's last block is added here: elements
                // visited inside the try already reach the finally block through ConnectToCatches,
                // and the trailing empty block is dropped if it qualifies. Without a finally, the
                // end of the try flows to a new join block.
                if (x.FinallyItem != null)
                {
                    exit = finallyBlock;
                    this.RemoveCurrentIfPossible();
                }
                else
                {
                    exit = BasicBlock.Create(graph);
                    FlowFromCurrent(exit, null);
                }

                for (int i = 0; i < catchBlocks.Length; i++)
                {
                    // Catch bodies are visited after this try's handlers were popped, so their
                    // elements link only to outer handlers.
                    current = catchBlocks[i];
                    //add important info from catch clause
                    current.Statements.Add(new CatchException(x.Catches[i]));
                    VisitStatementList(x.Catches[i].Statements);
                    FlowFromCurrent(exit, null);
                }

                // Code after the try continues in the join block. A finally's statements are
                // appended to that block, where the try and catch paths meet.
                current = exit;
                if (x.FinallyItem != null)
                {
                    VisitStatementList(x.FinallyItem.Statements);
                }
            }

            #endregion

            #region Trivial Cases: SwitchItem, BlockStmt, EmptyEx, ExpressionStmt, ShellEx, UnsetStmt, IssetEx, EvalEx

            public override void VisitSwitchItem(SwitchItem x)
            {
                // Inlines the item's statements into the current flow.
                VisitStatementList(x.Statements);
            }

            public override void VisitBlockStmt(BlockStmt x)
            {
                // Braces do not start a block; the statements continue in current.
                VisitStatementList(x.Statements);
            }

            public override void VisitEmptyEx(EmptyEx x)
            {
                VisitElement(x);
            }

            public override void VisitExpressionStmt(ExpressionStmt x)
            {
                // The wrapper is skipped, and the inner expression is what gets stored.
                x.Expression.VisitMe(this);
            }

            public override void VisitShellEx(ShellEx x)
            {
                VisitElement(x);
            }

            public override void VisitUnsetStmt(UnsetStmt x)
            {
                VisitElement(x);
            }

            public override void VisitIssetEx(IssetEx x)
            {
                VisitElement(x);
            }

            public override void VisitLiteral(Literal x)
            {
                VisitElement(x);
            }

			public override void VisitEvalEx(EvalEx x)
			{
				VisitElement(x);
			}

            public override void VisitItemUse(ItemUse x)
            {
                VisitElement(x);
            }

            public override void VisitStaticFieldUse(StaticFieldUse x)
            {
                VisitElement(x);
            }

            public override void VisitDirectVarUse(DirectVarUse x)
            {
                VisitElement(x);
            }

            public override void VisitConstantUse(ConstantUse x)
            {
                VisitElement(x);
            }

            public override void VisitPseudoConstUse(PseudoConstUse x)
            {
                VisitElement(x);
            }

            public override void VisitEchoStmt(EchoStmt x)
            {
                VisitElement(x);
            }

            /// <summary>
            /// Compound expressions are stored whole and their sub-expressions are not visited, so
            /// a call nested inside does not split the block.
            /// </summary>
            public override void VisitBinaryEx(BinaryEx x)
            {
                VisitElement(x);
            }

            public override void VisitIncDecEx(IncDecEx x)
            {
                VisitElement(x);
            }

            public override void VisitFunctionCall(FunctionCall x)
            { 
                VisitElement(x);
            }

            public override void VisitDirectStMtdCall(DirectStMtdCall x)
            {
                VisitElement(x);
            }

            public override void VisitIndirectStMtdCall(IndirectStMtdCall x)
            {
                VisitElement(x);
            }

            public override void VisitArrayEx(ArrayEx x)
            {
                VisitElement(x);
            }

            /// <summary>
            /// A ternary is stored as one element; its two arms do not become separate branches.
            /// </summary>
            public override void VisitConditionalEx(ConditionalEx x)
            {
                VisitElement(x);
            }

            public override void VisitValueAssignEx(ValueAssignEx x)
            {
                VisitElement(x);
            }

			public override void VisitRefAssignEx(RefAssignEx x)
			{
				VisitElement(x);
			}

            public override void VisitUnaryEx(UnaryEx x)
            {
                VisitElement(x);
            }

            public override void VisitNewEx(NewEx x)
            {
                VisitElement(x);
            }

            public override void VisitTypeOfEx(TypeOfEx x)
            {
                VisitElement(x);
            }

            public override void VisitInstanceOfEx(InstanceOfEx x)
            {
                VisitElement(x);
            }

            public override void VisitConcatEx(ConcatEx x)
            {
                VisitElement(x);
            }

            public override void VisitListEx(ListEx x)
            {
                VisitElement(x);
            }

            public override void VisitLambdaFunctionExpr(LambdaFunctionExpr x)
            {
                // The closure body is not walked into this graph; the expression is stored as one
                // element.
                VisitElement(x);
            }

            public override void VisitIncludingEx(IncludingEx x)
            {
                VisitElement(x);
            }

            public override void VisitStringLiteralDereferenceEx(StringLiteralDereferenceEx x)
            {
                VisitElement(x);
            }

            #endregion
    
            #region Graph Modifications

            /// <summary>
            /// Inside any try, the current block gets edges to the handlers of the innermost try,
            /// then of each enclosing one, stopping after the first try that has a finally. Current
            /// then moves to a new successor, so each element in a try ends its own block. Example:
            /// two statements in a try with one catch give [s1] to catch, [s1] to [s2], [s2] to
            /// catch, and [s2] to an empty block.
            /// </summary>
            private void ConnectToCatches()
            {
                if(currentTry.Any())
                {
                    foreach (CatchesList tryHandlers in currentTry)
                    {
                        tryHandlers.ConnectToAllCatches(current);
                        if (tryHandlers.HasFinally) break;
                    }
                    //create disconnected node for the rest
                    BasicBlock b = BasicBlock.Create(graph);
                    current.AddNext(b);
                    current = b;
                }
            }

            /// <summary>
            /// Does nothing when current is empty, so no empty block is chained in front.
            /// </summary>
            private void FlowFromCurrentToNewBlock()
            {
                if (!current.Statements.Any())
                    return;

                BasicBlock newBlock = BasicBlock.Create(graph);
                current.AddNext(newBlock);
                current = newBlock;
            }

            private void RemoveCurrentIfPossible()
            {
                // Only an unpinned empty block with at most one successor is removed. Removing it
                // links its predecessors to that successor.
                if (!current.Statements.Any() && current.Next.Count() <= 1 && !IsPinned(current))
                {
                    RemoveNodeFromGraph(current);
                }
            }

            /// <summary>
            /// Ends current with an edge to target, drops current if it is an empty unpinned
            /// pass-through, and continues in newCurrent, which may be null or target itself.
            /// </summary>
            private void FlowFromCurrent(BasicBlock target, BasicBlock newCurrent)
            {
                current.AddNext(target);
                RemoveCurrentIfPossible();
                current = newCurrent;
            }

            /// <summary>
            /// An empty unpinned block with one predecessor is merged away first, so the branch
            /// hangs on its parent. The true edge carries the condition and the false edge carries
            /// it negated; every call in this visitor uses the default flag.
            /// </summary>
            private void BranchFromCurrent(Expression condition, BasicBlock then, BasicBlock otherwise, bool otherwiseHasNegatedCondition = true)
            {
                if (!current.Statements.Any() && current.Previous.Count == 1 && !IsPinned(current))
                {
                    BasicBlock parent = current.Previous.First().Source;
                    RemoveNodeFromGraph(current);
                    current = parent;
                }

                current.AddNext(new ControlFlowEdge(current, then, condition));

                if (otherwiseHasNegatedCondition)
                {
                    current.AddNext(ControlFlowEdge.WithNegatedExpression(current, otherwise, condition));
                }
                else
                {
                    current.AddNext(otherwise);
                }
            }

            /// <summary>
            /// Creates a brand new basic block without any parents. This method is useful 
            /// when we encounter certain statements, after which the written code cannot be
            /// reached. An example are jumps, after which statements usually cannot be reached.
            /// </summary>
            private void CreateNewDisconnectedCurrent()
            {
                // don't clutter the CFG with unused basic blocks resulting from following some jumps
                if (current.Statements.Count == 0 && current.Previous.Count <= 1 && current.Next.Count() == 0)
                {
                    RemoveNodeFromGraphIfNotPinned(current);
                }
                current = BasicBlock.Create(graph);
            }

            /// <summary>
            /// Guarded removal used by CreateNewDisconnectedCurrent; RemoveNodeFromGraph itself
            /// ignores pins.
            /// </summary>
            private void RemoveNodeFromGraphIfNotPinned(BasicBlock node)
            {
                if (!IsPinned(node))
                    RemoveNodeFromGraph(node);
            }

            /// <summary>
            /// Example: A -[cond]-&gt; X -&gt; B with X empty becomes A -[cond]-&gt; B. Only the
            /// incoming conditions are copied, not X's outgoing ones.
            /// </summary>
            private void RemoveNodeFromGraph(BasicBlock node)
            {
                // Predecessors are first linked to the successors, each new edge keeping the
                // predecessor edge's condition, so paths through the removed (empty) block remain.
                foreach (var p in node.Previous)
                    foreach (var n in node.Next)
                        p.Source.AddNext(p.Negation ? ControlFlowEdge.WithNegatedExpression(p.Source, n.Target, p.BranchExpression) : new ControlFlowEdge(p.Source, n.Target, p.BranchExpression));
                node.DisconnectFromGraph();
                graph.blocks.Remove(node);
            }

            /// <summary>
            /// Builds an if/elseif/else chain. Each condition is appended to the current test
            /// block, which branches to a new body block or to the next test. The last test's false
            /// edge and the end of every body go to the join block target. Example: if(a) X
            /// elseif(b) Y else Z gives [a] to X or [b], then [b] to Y or the else block, and X, Y
            /// and Z all flow to target.
            /// </summary>
            private void VisitConditionalStatements(List<ConditionalStmt> list)
            {
                BasicBlock target = BasicBlock.Create(graph);
                for (int i = 0; i < list.Count; i++)
                {
                    ConditionalStmt item = list[i];
                    if (item.Condition == null) //else
                    {
                        // The else body is visited into the block that the previous test's false
                        // edge points to.
                        item.Statement.VisitMe(this);
                        FlowFromCurrent(target, target);
                    }
                    else //if or elseif
                    {
                        item.Condition.VisitMe(this);
                        BasicBlock next = null;
                        if (i < list.Count - 1)
                        {
                            next = BasicBlock.Create(graph);
                        }
                        else
                        {
                            next = target;
                        }
                        BasicBlock body = BasicBlock.Create(graph);
                        BranchFromCurrent(item.Condition, body, next);

                        current = body;
                        item.Statement.VisitMe(this);

                        // The end of the body flows to the join, and the next test continues from
                        // next; after the last condition, next is target itself.
                        FlowFromCurrent(target, next);
                    }
                }
            }

            /// <summary>
            /// Creates entries on first use, from either a goto or a label, so their order in the
            /// source does not matter.
            /// </summary>
            private LabelAndGotos GetLabel(string name)
            {
                LabelAndGotos result;
                if (!labels.TryGetValue(name, out result))
                {
                    result = new LabelAndGotos();
                    labels[name] = result;
                }

                return result;
            }

            /// <summary>
            /// Pinned blocks are skipped by RemoveCurrentIfPossible, by BranchFromCurrent, by the
            /// trailing-block check in VisitMethodBody and by RemoveNodeFromGraphIfNotPinned.
            /// </summary>
            private bool IsPinned(BasicBlock block)
            {
                return block.Tag != null;
            }

            /// <summary>
            /// Keeps any Tag already present, since such a block already counts as pinned.
            /// </summary>
            private void PinBlock(BasicBlock block)
            {
                if (block.Tag == null)
                {
                    block.Tag = IsPinnedTag;
                }
            }

            #endregion

            #region Purpose Specific Helpers

            /// <summary>
            /// One entry per enclosing loop or switch; a switch passes the same block for both
            /// targets.
            /// </summary>
            private class BreakAndContinueTargets
            {
                public BreakAndContinueTargets(BasicBlock continueTarget, BasicBlock breakTarget)
                {
                    this.ContinueTarget = continueTarget;
                    this.BreakTarget = breakTarget;
                }

                /// <summary>
                /// The block to which continue current block should flow.
                /// </summary>
                public BasicBlock ContinueTarget { get; private set; }

                /// <summary>
                /// The block to which breaking current block should flow.
                /// </summary>
                public BasicBlock BreakTarget { get; private set; }
            }

            /// <summary>
            /// LabelBlock stays null until the label statement is visited.
            /// </summary>
            private class LabelAndGotos
            {
                public LabelAndGotos()
                {
                    this.GotoBlocks= new List<BasicBlock>();
                }

                public BasicBlock LabelBlock { get; set; }
                public IList<BasicBlock> GotoBlocks { get; private set; }
            }

            /// <summary>
            /// Handler blocks of one try statement, pushed on currentTry while its body is visited.
            /// </summary>
            private class CatchesList
            {
                private bool hasGenericExceptionCatch;

                public CatchesList(IEnumerable<BasicBlock> catchBlocks, bool hasGenericExceptionCatch, BasicBlock finallyBlock = null)
                {
                    CatchBlocks = catchBlocks;
                    FinallyBlock = finallyBlock;
                    this.hasGenericExceptionCatch = hasGenericExceptionCatch;
                }

                public IEnumerable<BasicBlock> CatchBlocks { get; private set; }
                public BasicBlock FinallyBlock { get; private set;}

                public bool HasCatches
                {
                    get { return CatchBlocks != null && CatchBlocks.Any(); }
                }

                public bool HasFinally
                {
                    get { return FinallyBlock != null; }
                }

                /// <summary>
                /// Adds an edge from block to each catch block and, when there is one, to the
                /// finally block.
                /// </summary>
                public void ConnectToAllCatches(BasicBlock block)
                {
                    foreach (BasicBlock b in CatchBlocks)
                    {
                        block.AddNext(b);
                    }

                    if (HasFinally) block.AddNext(FinallyBlock);
                }

                /// <summary>
                /// Ignores the expression and answers whether this try has a catch for plain
                /// Exception.
                /// </summary>
                public bool Catches(Expression exception)
                {
                    return hasGenericExceptionCatch;
                }
            }

            #endregion
        }
    }
}
