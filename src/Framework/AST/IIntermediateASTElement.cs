using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.AST
{
    /// <summary>
    /// Provides interface to perform indirect transformation to provide
    /// less complex representation of some ASTNodes and a reverse
    /// transformation to reconstruct original ASTs.
    /// </summary>
    public interface IIntermediateASTElement
    {
        /// <summary>
        /// Gets a string representation of the IntermediateASTElement
        /// represented in the PHP syntax.
        /// </summary>
        string ToString(SourceUnit unit);
    }
}
