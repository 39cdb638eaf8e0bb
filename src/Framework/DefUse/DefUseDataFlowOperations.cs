using PHP.Core.AST;
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Framework.DefUse
{
}
