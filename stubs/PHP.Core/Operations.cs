// Replacement (stand-in) of the outside PHP.Core syntax-tree library: only what src/ calls.

namespace PHP.Core.AST
{
    /// <summary>
    /// Operators of binary, unary, assignment and increment/decrement expressions. Where src/
    /// spells one operator two ways, both names share one value (declared at the end).
    /// </summary>
    public enum Operations
    {
        /// <summary>An expression that has no operator.</summary>
        None,

        // binary
        Add, Sub, Mul, Div, Mod, Concat,
        And, Or, Xor,
        BitAnd, BitOr, BitXor, ShiftLeft, ShiftRight,
        Equal, NotEqual, Identical, NotIdentical,
        LessThan, GreaterThan, LessThanOrEqual, GreaterThanOrEqual,

        // unary
        Plus, Minus, LogicNegation, BitNegation, AtSign, Print, Clone,
        BoolCast, Int8Cast, Int16Cast, Int32Cast, Int64Cast, UInt8Cast, UInt16Cast, UInt32Cast, UInt64Cast,
        DoubleCast, FloatCast, DecimalCast, StringCast, BinaryStringCast, UnicodeCast, ObjectCast, ArrayCast, UnsetCast,

        // assignment
        AssignValue, AssignRef,
        AssignAdd, AssignSub, AssignMul, AssignDiv, AssignMod, AssignAppend,
        AssignAnd, AssignOr, AssignXor, AssignShiftLeft, AssignShiftRight,

        // second spellings
        Less = LessThan,
        Greater = GreaterThan,
        LessOrEqual = LessThanOrEqual,
        GreaterOrEqual = GreaterThanOrEqual,
        Not = LogicNegation,
        BitNot = BitNegation,
    }

    public static class OperationsExtensions
    {
        /// <summary>
        /// The binary operator of a compound assignment (<c>+=</c> gives Add, <c>.=</c> gives
        /// Concat); null for a plain assignment or any other operator.
        /// </summary>
        public static Operations? AssignToNoAssign(this Operations op)
        {
            switch (op)
            {
                case Operations.AssignAdd: return Operations.Add;
                case Operations.AssignSub: return Operations.Sub;
                case Operations.AssignMul: return Operations.Mul;
                case Operations.AssignDiv: return Operations.Div;
                case Operations.AssignMod: return Operations.Mod;
                case Operations.AssignAppend: return Operations.Concat;
                case Operations.AssignAnd: return Operations.BitAnd;
                case Operations.AssignOr: return Operations.BitOr;
                case Operations.AssignXor: return Operations.BitXor;
                case Operations.AssignShiftLeft: return Operations.ShiftLeft;
                case Operations.AssignShiftRight: return Operations.ShiftRight;
                default: return null;
            }
        }
    }
}
