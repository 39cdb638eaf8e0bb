/*
 * Builds fixed type descriptions once, in the static constructor, for operations that have no
 * declared routine. Every entry built here uses the unknown routine declaration marked as having
 * no side effects. Booleans are expressed as the pair of True and False type codes. TypeIntrinsic
 * maps the names of PHP's is_* type-test functions to the type each one checks for.
 */
using System.Collections.Generic;

using PHP.Core;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;
using PHP.ControlFlow.Framework.Tables;

namespace PHP.ControlFlow.Framework.Phil
{
    /// <summary>
    /// Class contains special routines.
    /// </summary>
    internal static class IntrinsicFunctions
    {
        internal readonly static IRoutineTypesInfo ForeachKeyFunction;
        internal readonly static IRoutineTypesInfo ForeachValidFunction;
        internal readonly static IRoutineTypesInfo ForeachRewindFunction;
        internal readonly static IRoutineTypesInfo ForeachMoveNextFunction;
        internal readonly static IRoutineTypesInfo ForeachCurrentFunction;
        internal readonly static IRoutineTypesInfo ConcatExprFunction;
        internal readonly static IRoutineTypesInfo InstanceOfFunction;
        internal readonly static IRoutineTypesInfo IsSetFunction;
        internal readonly static IRoutineTypesInfo StringLiteralDereferenceFunction;
        internal readonly static IRoutineTypesInfo ShellExFunction;
        internal readonly static IRoutineTypesInfo EmptyFunction;
        internal readonly static IRoutineTypesInfo IsTypeXFunction;

        public readonly static IDictionary<QualifiedName, ExTypeInfo> TypeIntrinsic;

        static IntrinsicFunctions()
        {
            // The result type is string or integer.
            ForeachKeyFunction = RoutineTypesInfo.Create(RoutineDecl.NoSideEffectsUnknownRoutineDecl,
                ExTypeInfo.GetTypeInfo(PhpTypeCode.String, PhpTypeCode.Integer));

            // The result is one of the two boolean type codes.
            ForeachValidFunction = RoutineTypesInfo.Create(RoutineDecl.NoSideEffectsUnknownRoutineDecl,
                ExTypeInfo.GetTypeInfo(PhpTypeCode.True, PhpTypeCode.False));

            // These three share one predefined instance rather than each creating their own.
            ForeachRewindFunction = RoutineTypesInfo.NoSideEffectsUknownRoutineTypesInfo;
            ForeachMoveNextFunction = RoutineTypesInfo.NoSideEffectsUknownRoutineTypesInfo;
            ForeachCurrentFunction = RoutineTypesInfo.NoSideEffectsUknownRoutineTypesInfo;

            // The result type is string, and no parameter types are given.
            ConcatExprFunction = RoutineTypesInfo.Create(RoutineDecl.NoSideEffectsUnknownRoutineDecl,
                ExTypeInfo.GetTypeInfo(PhpTypeCode.String));

            // Returns true or false and takes one parameter typed as object.
            InstanceOfFunction = RoutineTypesInfo.Create(RoutineDecl.NoSideEffectsUnknownRoutineDecl,
                ExTypeInfo.GetTypeInfo(PhpTypeCode.True, PhpTypeCode.False),
                new[] { ExTypeInfo.GetTypeInfo(PhpTypeCode.Object) });

            IsSetFunction = RoutineTypesInfo.Create(RoutineDecl.NoSideEffectsUnknownRoutineDecl,
                ExTypeInfo.GetTypeInfo(PhpTypeCode.True, PhpTypeCode.False));

            // Takes a string and an integer and returns a string.
            StringLiteralDereferenceFunction = RoutineTypesInfo.Create(RoutineDecl.NoSideEffectsUnknownRoutineDecl,
                ExTypeInfo.GetTypeInfo(PhpTypeCode.String),
                new[] { ExTypeInfo.GetTypeInfo(PhpTypeCode.String), ExTypeInfo.GetTypeInfo(PhpTypeCode.Integer) });

            ShellExFunction = RoutineTypesInfo.Create(RoutineDecl.NoSideEffectsUnknownRoutineDecl,
                ExTypeInfo.GetTypeInfo(PhpTypeCode.String));

            // Reuses the IsSet instance, so the two fields hold the same object and no reference
            // comparison can tell them apart.
            EmptyFunction = IsSetFunction;

            IsTypeXFunction = RoutineTypesInfo.Create(RoutineDecl.NoSideEffectsUnknownRoutineDecl,
                ExTypeInfo.GetTypeInfo(PhpTypeCode.True, PhpTypeCode.False));

            // is_numeric admits string, integer and double, while is_bool maps to the True/False
            // pair used for the boolean results above.
            TypeIntrinsic = new Dictionary<QualifiedName, ExTypeInfo>()
            {
                { new QualifiedName(new Name("is_string")), ExTypeInfo.GetTypeInfo(PhpTypeCode.String) },
                { new QualifiedName(new Name("is_int")), ExTypeInfo.GetTypeInfo(PhpTypeCode.Integer) },
                { new QualifiedName(new Name("is_array")), ExTypeInfo.GetTypeInfo(PhpTypeCode.PhpArray) },
                { new QualifiedName(new Name("is_numeric")), ExTypeInfo.GetTypeInfo(PhpTypeCode.String)
                                                                       .AddTypeCode(PhpTypeCode.Integer)
                                                                       .AddTypeCode(PhpTypeCode.Double) },
                { new QualifiedName(new Name("is_float")), ExTypeInfo.GetTypeInfo(PhpTypeCode.Double) },
                { new QualifiedName(new Name("is_bool")), ExTypeInfo.GetTypeInfo(PhpTypeCode.True, PhpTypeCode.False) },
                { new QualifiedName(new Name("is_null")), ExTypeInfo.GetTypeInfo(PhpTypeCode.Null) }
            };
        }
    }
}
