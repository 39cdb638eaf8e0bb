using System;
using System.Collections.Generic;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// A data-flow analysis whose facts are fixed-size bit vectors, with merging by union or
    /// intersection.
    /// </summary>
    public abstract class BitVectorAnalysis<TNode, TEdge> : AnalysisBase<TNode, BitVector, TEdge>
    {
        private IDataFlowOperations<BitVector> dataFlowOperations;

        /// <summary>
        /// The size fixes the width of every vector this analysis creates. Merge and compare depend
        /// on both vectors having that same width.
        /// </summary>
        protected BitVectorAnalysis(int bitVectorSize, MeetOperationType operation)
        {
            this.BitVectorSize = bitVectorSize;
            this.dataFlowOperations = new Operations(operation);
            this.MeetOperation = operation;
        }

        public override IDataFlowOperations<BitVector> DataFlowOperations
        {
            get { return dataFlowOperations; }
        }

        protected int BitVectorSize { get; private set; }

        protected enum MeetOperationType
        {
            Union,
            Intersection
        }

        protected MeetOperationType MeetOperation { get; private set; }

        /// <summary>
        /// Every call returns a new vector, so callers can change it without affecting stored
        /// flows.
        /// </summary>
        public override BitVector GetEmptyDataFlow()
        {
            return new BitVector(BitVectorSize);
        }

        /// <summary>
        /// Implements basic operations that can be performed on commonly used dataflow of type BitVector.
        /// They are not used in this class intentionally - subclasses shadow
        /// some of these methods to provide more performance-efficient implementation.
        /// </summary>
        private class Operations : DataFlowOperations<BitVector>
        {
            private MeetOperationType operation;

            public Operations(MeetOperationType operation)
            {
                this.operation = operation;
            }

            public override void Merge(BitVector resultDataFlow, BitVector dataFlow)
            {
                // Union suits "may" analyses and intersection suits "must" analyses. For example,
                // merging 0110 with 0011 gives 0111 by union and 0010 by intersection.
                if (this.operation == MeetOperationType.Union)
                {
                    resultDataFlow.Or(dataFlow);
                }
                else
                {
                    resultDataFlow.And(dataFlow);
                }
            }

            public override void Copy(BitVector dest, BitVector source)
            {
                // The source is copied into the existing destination, so any reference already
                // held to dest sees the new bits.
                source.CopyTo(dest);
            }

            public override bool AreEqual(BitVector dataFlow1, BitVector dataFlow2)
            {
                return dataFlow1.Equals(dataFlow2);
            }
        }
    }

    /// <summary>
    /// The edge type is object because analyses of this kind never inspect edges.
    /// </summary>
    public abstract class BitVectorAnalysis<TNode> : BitVectorAnalysis<TNode, object>
    {
        protected BitVectorAnalysis(int bitVectorSize, MeetOperationType operation) : base(bitVectorSize, operation) { }

        /// <summary>
        /// "BitVector"-based analysis do not support edge analysis
        /// since they are mostly node-local.
        /// </summary>
        public override bool BranchThrough(BitVector dataFlow, object edge)
        {
            throw new NotImplementedException("This analysis does not support branching analysis.");
        }

        /// <summary>
        /// "BitVector"-based analysis do not support edge analysis
        /// since they are mostly node-local.
        /// </summary>
        public override bool CanBranchThrough(object edge)
        {
            throw new NotImplementedException("This analysis does not support branching analysis.");
        }
    }

}
