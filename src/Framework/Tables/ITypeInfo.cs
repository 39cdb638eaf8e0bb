/*
 * Describes a type for analysis: method, field and constant lookup by name through a
 * TablesContext, plus sealing and inheritance.
 */
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables {
    public interface ITypeInfo {
        IRoutineTypesInfo GetMethodTypesInfo(TablesContext context, Name name);
        
        IFieldTypeInfo GetField(TablesContext context, VariableName name);
        
        IConstantTypeInfo GetConstant(TablesContext context, VariableName name);

        bool IsSealed { get; }
        bool IsInterface { get; }
        IEnumerable<QualifiedName> ImplementedInterfaces { get; }
        /// <summary>
        /// Null when the type has no super type.
        /// </summary>
        QualifiedName? SuperType { get; }
    }
}
