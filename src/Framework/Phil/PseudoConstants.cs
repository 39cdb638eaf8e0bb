/*
 * Maps PHP magic constants to a known constant type. The directory, file, namespace, function,
 * method and class constants are strings, the line constant is an integer, and every other pseudo
 * constant gets the shared unknown type info; the tables context plays no part in the mapping.
 */
using System;

using PHP.Core.AST;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core;
using PhpTypeCode = PHP.ControlFlow.Framework.TypeAnalysis.PhpTypeCode;

namespace PHP.ControlFlow.Framework.Phil
{
    public static class PseudoConstants
    {
        public static IConstantTypeInfo GetConstantTypeInfo(TablesContext ctx, PseudoConstUse.Types type)
        {
            switch (type)
            {
                // Those are constants that we know types for
                case PseudoConstUse.Types.DirConstant:  // string
                case PseudoConstUse.Types.FileConstant:
                case PseudoConstUse.Types.NamespaceConstant:
                case PseudoConstUse.Types.FunctionConstant:
                case PseudoConstUse.Types.MethodConstant:
                case PseudoConstUse.Types.ClassConstant:
                    return new ConstantInfo(PhpTypeCode.String);

                case PseudoConstUse.Types.LineConstant: // integer
                    return new ConstantInfo(PhpTypeCode.Integer);

                // Unlisted kinds fall back to the unknown info instead of failing.
                default:
                    return UnknownConstantTypeInfo.Instance;
            }
        }
    }
}
