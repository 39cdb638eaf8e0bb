using PHP.ControlFlow.Framework.TypeAnalysis;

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
}
