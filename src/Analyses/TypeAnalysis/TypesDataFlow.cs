using System;
using System.Linq;
using PHP.ControlFlow.Framework.FlowAnalysis;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    /// <summary>
    /// Per-variable inferred types for one program point, indexed by the routine's variable table.
    /// </summary>
    public class TypesDataFlow : ITypesDataFlow, IDataFlow<ITypesDataFlow>, IEquatable<ITypesDataFlow>, IDataFlow<TypesDataFlow>, IEquatable<TypesDataFlow>
    {
        #region Fields & Properties

        /// <summary>
        /// Variables types data. Index into the variables reference table specifies, for which variable are types
        /// info valid.
        /// </summary>
        private ExTypeInfo[] data;

        #endregion

        public TypesDataFlow(int varsCount)
        {
            // Each slot starts at the default ExTypeInfo value, which Clear also restores.
            this.data = new ExTypeInfo[varsCount];
        }

        #region Control Flow

        public void SetTypeInfo(int varIdx, ExTypeInfo typeInfo)
        {
            this.data[varIdx] = typeInfo;
        }

        public ExTypeInfo GetTypeInfo(int varIdx, bool lValueCtx)
        {
            return data[varIdx];
        }

        #endregion


        #region IDataFlow<TypesDataFlow> Members

        void ITypesDataFlow.Clear()
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                // Clear resets to the default value, while KillAll sets AnyType; the two states
                // differ.
                this.data[i] = default(ExTypeInfo);
            }
        }

        void IDataFlow<ITypesDataFlow>.Merge(ITypesDataFlow other)
        {
            // The interface overloads cast, so mixing in another ITypesDataFlow implementation
            // throws InvalidCastException.
            this.Merge((TypesDataFlow)other);
        }

        void IDataFlow<ITypesDataFlow>.Copy(ITypesDataFlow source)
        {
            this.Copy((TypesDataFlow)source);
        }

        /// <summary>
        /// Marks all variables with AnyType type info.
        /// </summary>
        public void KillAll()
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = ExTypeInfo.AnyType;
            }
        }

        /// <summary>
        /// Merges this data flow values with other data flow values.
        /// </summary>
        /// <param name="other">Other data flow.</param>
        public void Merge(TypesDataFlow other)
        {
            // Both flows must have the same variable count; a shorter other throws
            // IndexOutOfRangeException.
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = this.data[i].Merge(other.data[i], true);
            }
        }

        /// <summary>
        /// Copies statement data from source to this data flow.
        /// </summary>
        /// <param name="source">Source data flow.</param>
        public void Copy(TypesDataFlow source)
        {
            // Loops over the source length, so a longer source throws and a shorter one leaves the
            // remaining slots unchanged.
            for (int i = 0; i < source.data.Length; i++)
            {
                this.data[i] = source.data[i];
            }
        }

        /// <summary>
        /// Determines, whether this type data flow is equal to other. They are equal,
        /// when their types information is equal.
        /// </summary>
        /// <param name="other">Other types data flow.</param>
        /// <returns>True, when this types data flow is equal to other.</returns>
        public bool Equals(TypesDataFlow other)
        {
            // Compares only this flow's length, so a longer other can still compare equal.
            for (int i = 0; i < this.data.Length; i++)
            {
                if (!this.data[i].Equals(other.data[i]))
                    return false;
            }
            return true;
        }

        #endregion

        bool IEquatable<ITypesDataFlow>.Equals(ITypesDataFlow other)
        {
            return this.Equals((TypesDataFlow)other);
        }

        public override string ToString()
        {
            // One bit string per variable, separated by a vertical bar.
            return string.Join("|", this.data.Select(x => x.ToBitsString()));
        }
    }
}
