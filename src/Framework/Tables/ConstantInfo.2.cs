using System;
using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;
using VarIdxDict = System.Collections.Generic.Dictionary<PHP.Core.Text.Span, int>;
using PHP.ControlFlow.Framework.TypeAnalysis;
using ConstantsDict = System.Collections.Generic.Dictionary<PHP.Core.QualifiedName, PHP.ControlFlow.Framework.Tables.ConstantInfo>;
using FieldsDict = System.Collections.Generic.Dictionary<PHP.Core.VariableName, PHP.ControlFlow.Framework.Tables.FieldInfo>;

namespace PHP.ControlFlow.Framework.Tables
{
    /// <summary>
    /// Caches results of constant declaration analysis i.e., constant type
    /// information.
    /// </summary>
    public interface IConstantTypeInfo
    {
        /// <summary>
        /// Gets a type of the constant.
        /// </summary>
        PhpTypeCode Type { get; }

        /// <summary>
        /// Gets a value indicating if the constant has value.
        /// </summary>
        bool HasValue { get; }

        /// <summary>
        /// Gets value of the constant or null if <see cref="HasValue"/> is false.
        /// </summary>
        object Value { get; }
    }

    /// <summary>
    /// Type tables that record which analysis context depends on each lookup. When the looked-up
    /// item changes, dependent results can then be invalidated.
    /// </summary>
    internal interface IDependencyResolver : ITypeTables
    {
        /// <summary>
        /// The lookup is recorded as a dependency of ctx.
        /// </summary>
        RoutineTypesInfo GetRoutineTypesInfo(TablesContext ctx, RoutineDecl routine);

        FieldInfo GetField(TablesContext ctx, TypeDecl type, VariableName name);

        ConstantInfo GetConstant(TablesContext ctx, TypeDecl type, VariableName constant);

        /// <summary>
        /// Records that ctx reads the global variable, so changes to it invalidate ctx.
        /// </summary>
        void AddDependencyOnGlobalVar(TablesContext ctx, GlobalVarInfo globalVar);
    }
}
