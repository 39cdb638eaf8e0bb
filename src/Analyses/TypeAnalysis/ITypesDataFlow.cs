using System;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    /// <summary>
    /// DataFlowInstance for the TypesAnalysis
    /// </summary>
    public interface ITypesDataFlow : IDataFlow<ITypesDataFlow>, IEquatable<ITypesDataFlow>
    {
        /// <summary>
        /// Sets the <see cref="ExTypeInfo"/> of a variable with specified index.
        /// </summary>
        void SetTypeInfo(int varIdx, ExTypeInfo typeInfo);

        /// <summary>
        /// Gets <see cref="ExTypeInfo"/> of a variable with the specified index.
        /// </summary>
        ExTypeInfo GetTypeInfo(int varIdx, bool lValueCtx = false);

        /// <summary>
        /// Marks all variables with AnyType type info.
        /// </summary>
        void KillAll();

        /// <summary>
        /// Clears the data flow to mean no knowledge whatsoever.
        /// </summary>
        void Clear();
    }

    /// <summary>
    /// Handler with no arguments and no return value.
    /// </summary>
    public delegate void NoArgsHandler();
}
