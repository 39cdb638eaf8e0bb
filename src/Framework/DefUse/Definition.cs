using System;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.DefUse
{
    /// <summary>
    /// One definition of one variable: the element that gives the variable a value.
    /// </summary>
    [Serializable]
    public sealed class Definition
    {
        internal Definition(LangElement element, int varIndex, bool isConditional)
        {
            this.Element = element;
            this.VarIndex = varIndex;
            this.IsConditional = isConditional;
        }

        /// <summary>
        /// The defining element: the <see cref="FormalParam"/> of a parameter, the assignment,
        /// increment or decrement, the foreach current or key element, the <see cref="ListEx"/>
        /// holding the item, the catch element, the <see cref="GlobalStmt"/> or the
        /// <see cref="StaticVarDecl"/>.
        /// </summary>
        public LangElement Element { get; private set; }

        /// <summary>
        /// Index of the defined variable, as <see cref="DefUseRoutineContext.GetVarIndex"/> gives it.
        /// </summary>
        public int VarIndex { get; private set; }

        /// <summary>
        /// True for a definition in a part of an expression that may not run (a branch of ?: or the
        /// right operand of and/or), so it does not hide the earlier definitions of the variable.
        /// </summary>
        internal bool IsConditional { get; private set; }
    }
}
