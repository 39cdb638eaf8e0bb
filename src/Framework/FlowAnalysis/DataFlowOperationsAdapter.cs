namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// <see cref="DataFlowOperations{T}"/> that hands every operation to the data flow's own
    /// <see cref="IDataFlow{T}"/> members.
    /// </summary>
    public class DataFlowOperationsAdapter<T> : DataFlowOperations<T>
        where T : class, IDataFlow<T>
    {
        public override void Merge(T resultDataFlow, T dataFlow)
        {
            resultDataFlow.Merge(dataFlow);
        }

        public override void Copy(T dest, T source)
        {
            dest.Copy(source);
        }

        public override bool AreEqual(T dataFlow1, T dataFlow2)
        {
            return dataFlow1.Equals(dataFlow2);
        }
    }
}
