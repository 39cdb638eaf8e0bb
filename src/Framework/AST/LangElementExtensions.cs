using System;
using PHP.Core.AST;
using PHP.Core;

namespace PHP.ControlFlow.Framework.AST
{
    public static class LangElementExtensions
    {
        /// <summary>
        /// Source text of the element. An intermediate element, which has no text of its own in
        /// the source, gives its <see cref="IIntermediateASTElement.ToString(SourceUnit)"/>.
        /// </summary>
        public static string GetSource(this LangElement element, SourceUnit unit)
        {
            var intermediate = element as IIntermediateASTElement;
            if (intermediate != null)
                return intermediate.ToString(unit);

            return unit.GetSourceCode(element.Span);
        }
    }
}
