using System.Linq;
using PHP.Core.AST;
using PHP.Core;

namespace PHP.ControlFlow.Framework.Tables
{
    /// <summary>
    /// Represents an expression with its constant value, if one exists.
    /// </summary>
    public static class ExpressionValue
    {
        /// <summary>
        /// A private key object stops other code from colliding with the stored constant value.
        /// </summary>
        static readonly object ValuePropertyKey = new object();

        /// <summary>
        /// Represents an expression that doesn't have a value equivalent to any value
        /// represented by <see cref="object"/>. Used as null is a valid representation
        /// of a PHP <c>NULL</c> value but .NET null in this place means just that this
        /// expression doesn't have a constant value assigned.
        /// </summary>
        public static readonly object NotAConstant = new object();

        /// <summary>
        /// Used as PHP null value in the external table. Note that this is an internal
        /// representation (as we need to store the fact that an expression can have a
        /// constant value. This special NULL is different from <c>null</c> as the latter
        /// means just that the expressions doesn't have a constant value whereas the
        /// former means that the expressions does have a constant value and its value
        /// is equal to PHP's NULL.
        /// </summary>
        static readonly object Null = new object();

        /// <summary>
        /// Literals always report their own value. Other expressions return NotAConstant when
        /// nothing is stored, and null for a stored PHP NULL.
        /// </summary>
        public static object GetValue(this Expression expr)
        {
            Literal literal = expr as Literal;
            if (literal != null)
                return literal.ValueObj;

            object value = expr.Properties.GetProperty(ValuePropertyKey);
            if (value == null)
                return NotAConstant;

            // The Null sentinel is turned back into .NET null, which here stands for a PHP NULL
            // constant.
            if (value == Null)
                return null;

            return value;
        }

        public static void SetValue(this Expression expr, object value)
        {
            // Passing NotAConstant clears the stored value instead of storing the marker itself.
            if (value == NotAConstant)
                expr.Properties.RemoveProperty(ValuePropertyKey);
            else
            {
                // .NET null would look like "no property" on reading back, so it is replaced with
                // the sentinel.
                if (value == null)
                    value = Null;

                expr.Properties.SetProperty(ValuePropertyKey, value);
            }
        }
    }
}
