/*
 * Looks up global program elements by name: functions, types, global constants and global
 * variables, with every lookup except types taking a TablesContext.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables {
    public interface ITypeTables {
        IRoutineTypesInfo GetFunctionTypesInfo(TablesContext context, QualifiedName name, int parametersCount);
        
        ITypeInfo GetType(QualifiedName name);

        IConstantTypeInfo GetGlobalConstant(TablesContext context, QualifiedName name);

        IGlobalVarInfo GelGlobalVar(TablesContext context, VariableName name);
    }
}
