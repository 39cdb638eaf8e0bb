using System;
using System.Linq;
using PHP.ControlFlow.Framework.Utils;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.Core;

namespace PHP.ControlFlow.Analyses
{
    /// <summary>
    /// Holds, per variable of one routine, a lattice value used by constant propagation; instances
    /// are copied, merged at join points and compared until the flow settles.
    /// </summary>
    public class ConstantPropagationDataFlow : IDataFlow<ConstantPropagationDataFlow>, IEquatable<ConstantPropagationDataFlow>
    {
        /// <summary>
        /// Logger instance used for logging debug messages.
        /// </summary>
        private static readonly Logger log = new Logger("const-prop");
        /// <summary>
        /// Represents uninitialized variables (bot in the lattice).
        /// </summary>
        public static readonly object UninitializedValue = new object();
        /// <summary>
        /// Represents internal null values (used for distinguishing initilized variables with null value from uninitialized variables).
        /// </summary>
        internal static readonly object NullValue = new object();

        /// <summary>
        /// Slot encoding: null means uninitialized (bottom), NullValue means a variable known to
        /// hold null, ExpressionValue.NotAConstant means it varies, anything else is the known
        /// constant.
        /// </summary>
        private object[] dataFlow;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConstantPropagationDataFlow"/> class.
        /// </summary>
        /// <param name="ctx">Routine context to be associated with the data flow instance.</param>
        public ConstantPropagationDataFlow(RoutineContext ctx)
        {
            // One slot per variable index; every slot starts null, so a fresh instance treats all
            // variables as uninitialized.
            dataFlow = new object[ctx.VarsCount];
        }

        /// <summary>
        /// Gets the value of the specified variable.
        /// </summary>
        /// <param name="varName">Variable name.</param>
        /// <param name="ctx">Routine context.</param>
        /// <returns>A value of the variable.</returns>
        public object GetValue(VariableName varName, RoutineContext ctx)
        {
            var val = GetValue(ctx.GetVarIndex(varName));
            if (val == NullValue) return null;
            // Translates back to the public encoding, where null is a real null constant and
            // UninitializedValue is bottom.
            if (val == null) return UninitializedValue;
            return val;
        }

        /// <summary>
        /// Sets the value of the specified variable.
        /// </summary>
        /// <param name="varName">Variable name.</param>
        /// <param name="ctx">Routine context.</param>
        /// <param name="value">Variable value.</param>
        public void SetValue(VariableName varName, RoutineContext ctx, object value)
        {
            // The null check must come first: a caller's null becomes NullValue, while
            // UninitializedValue then becomes the internal null, so the two never collide.
            if (value == null) value = NullValue;
            if (value == UninitializedValue) value = null;
            SetValue(ctx.GetVarIndex(varName), value);
        }

        /// <summary>
        /// Gets the value of the specified variable.
        /// </summary>
        /// <param name="varIdx">Variable index.</param>
        /// <returns>A value of the variable.</returns>
        public object GetValue(int varIdx)
        {
            return dataFlow[varIdx];
        }

        /// <summary>
        /// Sets the value of the specified variable.
        /// </summary>
        /// <param name="varIdx">Variable index.</param>
        /// <param name="value">Variable value.</param>
        public void SetValue(int varIdx, object value)
        {
            // Stores the raw internal encoding with no translation; pass null for uninitialized
            // and NullValue for a null constant.
            dataFlow[varIdx] = value;
        }

        /// <summary>
        /// Sets the variable value to not-a-constant for all variables.
        /// </summary>
        public void KillAll()
        {
            log.WriteLine("ConstantPropDataFlow: KillAll");
            for (int i = 0; i < dataFlow.Length; i++)
                dataFlow[i] = ExpressionValue.NotAConstant;
        }

        /// <summary>
        /// Merges the current instance of data flow with another one.
        /// </summary>
        /// <param name="other">A data flow to be merged.</param>
        public void Merge(ConstantPropagationDataFlow other)
        {
            // Assumes both instances have the same length; a longer other array is only partly
            // read, a shorter one throws.
            for (int i = 0; i < dataFlow.Length; i++)
                dataFlow[i] = Merge(dataFlow[i], other.dataFlow[i]);
        }

        /// <summary>
        /// Copies the contents of the data flow from the specified source.
        /// </summary>
        /// <param name="source">Data flow to be copied.</param>
        public void Copy(ConstantPropagationDataFlow source)
        {
            // Copies only this instance's length, so the source must be at least as long.
            System.Array.Copy(source.dataFlow, dataFlow, dataFlow.Length);
        }

        /// <summary>
        /// Implements comparison between an instance of data flow and another one.
        /// </summary>
        /// <param name="other">Another instance of data flow.</param>
        /// <returns>True if the instances are the same.</returns>
        public bool Equals(ConstantPropagationDataFlow other)
        {
            if (dataFlow.Length != other.dataFlow.Length) return false;
            for (int i = 0; i < dataFlow.Length; i++)
            {
                // Uses value equality, so two boxed constants such as 5 and 5 compare equal and
                // iteration can reach a fixed point.
                if (!object.Equals(dataFlow[i], other.dataFlow[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Merges two values cached in the data flow.
        /// </summary>
        /// <param name="val1">First value.</param>
        /// <param name="val2">Second value.</param>
        /// <returns>The common value.</returns>
        private static object Merge(object val1, object val2)
        {
            log.WriteLine("ConstantPropDataFlow: merging {0} and {1}", ToString(val1), ToString(val2));

            // NotAConstant absorbs everything, so once a variable varies on any incoming path it
            // stays varying.
            if (val1 == ExpressionValue.NotAConstant || val2 == ExpressionValue.NotAConstant)
                return ExpressionValue.NotAConstant;
            // Equal values, including both null (uninitialized), keep that value; for example 3
            // and 3 gives 3.
            if (object.Equals(val1, val2))
                return val1;
            // Differing values give NotAConstant, including an uninitialized slot meeting a
            // constant: 3 and null gives NaC rather than 3.
            return ExpressionValue.NotAConstant;
        }

        /// <summary>
        /// Creates a string representation of an item cached in the data flow.
        /// </summary>
        /// <param name="dataFlowItem">An item to represent.</param>
        /// <returns>A string representation of the data flow item.</returns>
        public static string ToString(object dataFlowItem)
        {
            if (dataFlowItem == ExpressionValue.NotAConstant)
                return "NaC";
            // Internal null is bottom, the uninitialized state.
            if (dataFlowItem == null)
                return "BOT";
            return dataFlowItem.ToString();
        }

        /// <summary>
        /// Creates a string representation of the data flow.
        /// </summary>
        /// <returns>A string representation of the data flow.</returns>
        public override string ToString()
        {
            return String.Join(", ", dataFlow.Select(ToString));
        }
    }
}
