using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.FlowAnalysis;

namespace PHP.ControlFlow.Framework
{
    /// <summary>
    /// Node of the <see cref="ControlFlowGraph"/>: a sequence of elements that run one after
    /// another, with edges to the blocks that can run before and after it.
    /// </summary>
    [Serializable]
    public sealed class BasicBlock : IGraphNode<BasicBlock>
    {
        private readonly List<ControlFlowEdge> next = new List<ControlFlowEdge>();
        private readonly List<ControlFlowEdge> previous = new List<ControlFlowEdge>();
        private readonly BlockProperties properties = new BlockProperties();

        private BasicBlock()
        {
            this.Statements = new List<LangElement>();
        }

        /// <summary>
        /// Creates a new block and adds it to the graph.
        /// </summary>
        public static BasicBlock Create(ControlFlowGraph graph)
        {
            BasicBlock block = new BasicBlock();
            graph.AddBasicBlock(block);
            return block;
        }

        /// <summary>
        /// Statements and expressions of the block in the order in which they run.
        /// </summary>
        public List<LangElement> Statements { get; private set; }

        /// <summary>
        /// Edges to the successors, dead edges included.
        /// </summary>
        public IList<ControlFlowEdge> Next
        {
            get { return this.next; }
        }

        /// <summary>
        /// Edges from the predecessors, dead edges included.
        /// </summary>
        public IList<ControlFlowEdge> Previous
        {
            get { return this.previous; }
        }

        /// <summary>
        /// The order and the analyses follow only edges that are not dead.
        /// </summary>
        IEnumerable<IEdge<BasicBlock>> IGraphNode<BasicBlock>.Next
        {
            get { return this.next.Where(e => !e.IsDeadEdge); }
        }

        /// <summary>
        /// Edges leaving dead code are left out as well: a block removed as dead code keeps its
        /// edges, but is no longer a node of the graph.
        /// </summary>
        IEnumerable<IEdge<BasicBlock>> IGraphNode<BasicBlock>.Previous
        {
            get { return this.previous.Where(e => !e.IsDeadEdge && !e.Source.IsDeadCode); }
        }

        /// <summary>
        /// Position of the block in <see cref="ControlFlowGraph.Blocks"/>, set when the graph
        /// orders its nodes.
        /// </summary>
        public int Index { get; internal set; }

        /// <summary>
        /// True if the block is not reachable from the start and was removed from the graph.
        /// </summary>
        public bool IsDeadCode { get; internal set; }

        /// <summary>
        /// Free slot for whoever works with the block at the moment.
        /// </summary>
        public object Tag { get; set; }

        public object DataFlow { get; set; }

        public bool Visited { get; set; }

        /// <summary>
        /// Data that analyses store in the block, under keys of their own.
        /// </summary>
        public BlockProperties Properties
        {
            get { return this.properties; }
        }

        /// <summary>
        /// Adds an edge without a condition from this block to the target.
        /// </summary>
        public void AddNext(BasicBlock target)
        {
            AddNext(new ControlFlowEdge(this, target, null));
        }

        /// <summary>
        /// Adds the edge to the successors of its source (this block) and to the predecessors
        /// of its target.
        /// </summary>
        public void AddNext(ControlFlowEdge edge)
        {
            this.next.Add(edge);
            edge.Target.previous.Add(edge);
        }

        /// <summary>
        /// Removes the edges of this block from its neighbours and from the block itself.
        /// </summary>
        public void DisconnectFromGraph()
        {
            foreach (var edge in this.next)
            {
                edge.Target.previous.Remove(edge);
            }

            foreach (var edge in this.previous)
            {
                edge.Source.next.Remove(edge);
            }

            this.next.Clear();
            this.previous.Clear();
        }

        /// <summary>
        /// Source text of the statements, one per line.
        /// </summary>
        public string ToString(SourceUnit unit)
        {
            return String.Join("\n", this.Statements.Select(s => s.GetSource(unit)));
        }

        /// <summary>
        /// Values stored in a block, by key. Keys are compared as objects.
        /// </summary>
        [Serializable]
        public sealed class BlockProperties
        {
            private readonly Dictionary<object, object> values = new Dictionary<object, object>();

            /// <summary>
            /// Returns null if no value is stored under the key.
            /// </summary>
            public object GetProperty(object key)
            {
                object value;
                values.TryGetValue(key, out value);
                return value;
            }

            public void SetProperty(object key, object value)
            {
                values[key] = value;
            }
        }
    }
}
