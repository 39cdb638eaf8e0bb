/*
 * Lets type analysis query a function or method signature: its return type, reference-return
 * behavior, and per-parameter passing and types, with types resolved against a supplied
 * TypeInfoContext.
 */
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables {
    /// <summary>
    /// Types of a routine (function or a method).
    /// </summary>
    public interface IRoutineTypesInfo {
        ExTypeInfo GetReturnType(TypeInfoContext ctx);
        bool CanReturnReference { get; }
        bool MustReturnReference { get; }
        bool IsSealed { get; }
        
        int MandatoryParametersCount { get; }
        bool IsParamPassedByRef(int index);
        bool CanParamBePassedByRef(int index);
        
        ExTypeInfo GetParamTypeInfo(int index, TypeInfoContext ctx);
    }
    
}
