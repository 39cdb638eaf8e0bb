using System.Collections.Generic;
using PHP.ControlFlow.Framework.FlowAnalysis;

namespace PHP.ControlFlow.Framework
{
    /// <summary>
    /// Dominance frontiers of the graph nodes.
    /// </summary>
    public interface IDomFrontiers<TNode> where TNode : class, IGraphNode<TNode>
    {
        /// <summary>
        /// Gets dominance frontiers of a specified node. The specified
        /// node must be part of the graph that this tree was build for.
        /// </summary>
        IEnumerable<TNode> GetDomFrontiers(TNode node);
    }

    /// <summary>
    /// Immediate-dominator tree of the graph nodes. It can also produce dominance frontiers.
    /// </summary>
    public interface IDomTree<TNode> where TNode : class, IGraphNode<TNode>
    {
        /// <summary>
        /// Gets immediate intermediate dominator for the specified node.
        /// </summary>
        TNode GetIntermediateDominator(TNode block);

        /// <summary>
        /// Build dominance frontiers for the graph nodes. Null nodes of the
        /// graph are left out.
        /// </summary>
        IDomFrontiers<TNode> BuildDomFrontiers();
    }

}
