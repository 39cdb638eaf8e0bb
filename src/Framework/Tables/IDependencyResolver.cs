/*
 * Extends ITypeTables with four members, each taking a TablesContext: routine types info, a type's
 * field or constant by name, and a global-variable dependency.
 */
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
    internal interface IDependencyResolver : ITypeTables
    {
        RoutineTypesInfo GetRoutineTypesInfo(TablesContext ctx, RoutineDecl routine);

        FieldInfo GetField(TablesContext ctx, TypeDecl type, VariableName name);

        ConstantInfo GetConstant(TablesContext ctx, TypeDecl type, VariableName constant);

        void AddDependencyOnGlobalVar(TablesContext ctx, GlobalVarInfo globalVar);
    }
}
