/*
 * Gives the typed merge, copy and equality operations on data flows a second, untyped face. Each
 * IDataFlowOperations member casts its object arguments to T and forwards them to the matching
 * abstract typed member.
 */
namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Implements basic operations that can be performed on dataflows.
    /// </summary>
    public abstract class DataFlowOperations<T> : IDataFlowOperations<T>, IDataFlowOperations
    {
        public abstract void Merge(T resultDataFlow, T dataFlow);

        public abstract void Copy(T dest, T source);

        public abstract bool AreEqual(T dataFlow1, T dataFlow2);

        /// <summary>
        /// An argument of any other type makes the cast throw.
        /// </summary>
        void IDataFlowOperations.Merge(object resultDataFlow, object dataFlow)
        {
            this.Merge((T)resultDataFlow, (T)dataFlow);
        }

        void IDataFlowOperations.Copy(object dest, object source)
        {
            this.Copy((T)dest, (T)source);
        }

        bool IDataFlowOperations.AreEqual(object dataFlow1, object dataFlow2)
        {
            return this.AreEqual((T)dataFlow1, (T)dataFlow2);
        }
    }

}
