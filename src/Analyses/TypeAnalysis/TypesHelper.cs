/*
 * Maps PHP operators to the types they produce and to the operand types they expect, as pure
 * functions over ExTypeInfo with no shared state. Comparisons, logical operators, ! and (bool) all
 * give the same boolean set of True, False and LongInt; casts give a fixed type; @, clone, unary +
 * and - and ~ pass the operand's type through. Bitwise &, | and ^ give Integer only when both
 * operands qualify as Integer, keeping the type-hint mark if either operand had it. Every operator
 * not listed falls back to AnyType.
 */
using System;
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    public static class TypesHelper
    {
        /// <summary>
        /// PhilTypesEvaluator calls this for each unary expression that has an operand; the operand
        /// type is used only where the result copies it.
        /// </summary>
        public static ExTypeInfo GetUnaryOperationResultType(ExTypeInfo operand, Operations op)
        {
            switch (op)
            {
                case Operations.AtSign:
                    return operand;
                case Operations.Clone:
                    return operand;
                case Operations.BoolCast:
                    // (bool) shares the boolean set of comparisons, LongInt included.
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.True, PhpTypeCode.False, PhpTypeCode.LongInt);

                // Integer casts
                case Operations.Int8Cast:
                case Operations.Int16Cast:
                case Operations.Int32Cast:
                case Operations.Int64Cast:
                case Operations.UInt8Cast:
                case Operations.UInt16Cast:
                case Operations.UInt32Cast:
                case Operations.UInt64Cast:
                    // Every sized integer cast, signed or unsigned, collapses to one Integer type;
                    // the width is not tracked.
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.Integer);

                // Floating point casts
                case Operations.DoubleCast:
                case Operations.FloatCast:
                case Operations.DecimalCast:
                    // A decimal cast is typed Double as well.
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.Double);

                // String casts
                case Operations.StringCast:
                case Operations.BinaryStringCast:
                case Operations.UnicodeCast:
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.String);

                case Operations.ObjectCast:
                    // (object) and (unset) results are left as AnyType.
                    return ExTypeInfo.AnyType;
                case Operations.ArrayCast:
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.PhpArray);
                case Operations.UnsetCast:
                    return ExTypeInfo.AnyType;

                case Operations.LogicNegation:
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.True, PhpTypeCode.False, PhpTypeCode.LongInt);

                case Operations.Plus:
                case Operations.Minus:
                case Operations.BitNegation:
                    // The result is the operand type unchanged, so -$x is typed as whatever $x
                    // was.
                    return operand;

                case Operations.Print:
                    // print always evaluates to an integer.
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.Integer);

                default:
                    return ExTypeInfo.AnyType;
            }
        }

        /// <summary>
        /// Gets operand's type that should be passed to the given unary operator.
        /// </summary>
        /// <param name="op"></param>
        /// <param name="implicitBoolConversions">Are implicit conversions of any type to bool allowed?</param>
        /// <returns></returns>
        public static ExTypeInfo GetUnaryOperationExpectedOpType(Operations op, bool implicitBoolConversions)
        {
            // The expected type of ! depends on the flag: with implicit bool conversions any type
            // is accepted, without them only the boolean set.
            switch (op)
            {
                // Allow any value to be casted to boolean
                case Operations.LogicNegation:
                    return implicitBoolConversions ? ExTypeInfo.AnyType : ExTypeInfo.GetTypeInfo(PhpTypeCode.True, PhpTypeCode.False, PhpTypeCode.LongInt);

                case Operations.BitNegation:
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.Integer);

                // Automatic conversion of string to int is applied when numeric operator is applied.
                case Operations.Plus:
                case Operations.Minus:
                    // + and - accept Integer, LongInt and Double, built by adding codes one at a
                    // time to the Integer type.
                    var type = ExTypeInfo.GetTypeInfo(PhpTypeCode.Integer);
                    return type.AddTypeCode(PhpTypeCode.LongInt).AddTypeCode(PhpTypeCode.Double);

                default:
                    return ExTypeInfo.AnyType;
            }
        }
        
        /// <summary>
        /// Gets type of an operation with 2 operands.
        /// </summary>
        public static ExTypeInfo GetOperationResultType(ExTypeInfo left, ExTypeInfo right, Operations op)
        {
            // Operand types come from already typed children; op alone picks the result except for
            // the bitwise operators, which also look at the operands.
            switch (op)
            {
                // Binary operations over general operands
                case Operations.Or:
                case Operations.And:
                case Operations.Equal:
                case Operations.NotEqual:
                case Operations.Identical:
                case Operations.NotIdentical:
                case Operations.LessThan:
                case Operations.GreaterThan:
                case Operations.LessThanOrEqual:
                case Operations.GreaterThanOrEqual:
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.True, PhpTypeCode.False, PhpTypeCode.LongInt);

                case Operations.Concat:
                    return ExTypeInfo.GetTypeInfo(PhpTypeCode.String);

                case Operations.BitOr:
                case Operations.BitXor:
                case Operations.BitAnd:
                    ExTypeInfo result;
                    // Example: 3 & 5 with both sides Integer gives Integer, marked as a hint if
                    // either side is a hint; 'a' & 'b' gives AnyType since strings are not
                    // Integer.
                    if (left.IsOfType(PhpTypeCode.Integer, true) && right.IsOfType(PhpTypeCode.Integer, true))
                    {
                        result = ExTypeInfo.GetTypeInfo(PhpTypeCode.Integer);
                        if (left.IsTypeHint || right.IsTypeHint)
                            result = result.MakeTypeHint();
                        return result;
                    }
                   
                    return ExTypeInfo.AnyType;

                default:
                    return ExTypeInfo.AnyType;
            }
        }
    }
}
