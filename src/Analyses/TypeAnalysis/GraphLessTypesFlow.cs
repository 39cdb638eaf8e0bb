/*
 * Stores one ExTypeInfo per routine variable as a copy-on-write array, and tracks which variables
 * were read and which were changed. CreateCopy shares the array and subscribes the copy to
 * BeforeOnChange. Before the original writes, each subscribed copy takes a private array, and a
 * copy takes its own array on its first write through CopyOnUpdate. Each flow has its own used and
 * changed bit vectors; ResetHasChanges clears both, so HasChanges is false until new reads or
 * writes occur. Arrays and bit vectors come from shared pools, and Dispose returns them.
 */
using PHP.ControlFlow.Framework.FlowAnalysis;
using System;
using System.Linq;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    public class GraphLessTypesFlow : IGraphLessDataFlow<GraphLessTypesFlow>, ITypesDataFlow, IDataFlow<GraphLessTypesFlow>, IDisposable
    {
        ExTypeInfo[] data;
        DataPool<ExTypeInfo[]> dataPool;
        DataPool<BitVector> flagsPool;
        BitVector used;
        BitVector changed;
        bool isCopy;

        /// <summary>
        /// Creates an original flow with its own pools; every slot starts at the default
        /// ExTypeInfo value, as after Clear.
        /// </summary>
        public GraphLessTypesFlow(int varsCount)
            : this(new DataPool<BitVector>(() => new BitVector(varsCount)))
        {
            // Only an original creates the array pool; copies receive it and its array through the
            // private constructor.
            dataPool = new DataPool<ExTypeInfo[]>(() => new ExTypeInfo[varsCount]);
            data = dataPool.GetInstance();
        }

        /// <summary>
        /// Every flow, copy or original, takes its own used and changed vectors from the shared
        /// flags pool.
        /// </summary>
        private GraphLessTypesFlow(DataPool<BitVector> flagsPool)
        {
            this.flagsPool = flagsPool;
            used = flagsPool.GetInstance();
            changed = flagsPool.GetInstance();
        }

        private GraphLessTypesFlow(ExTypeInfo[] origData, DataPool<ExTypeInfo[]> pool, DataPool<BitVector> flagsPool)
            : this(flagsPool)
        {
            this.data = origData;
            this.dataPool = pool;
            this.isCopy = true;
        }

        public GraphLessTypesFlow CreateCopy()
        {
            var copy = new GraphLessTypesFlow(data, dataPool, flagsPool);
            // A copy of a copy subscribes to that copy, so a chain of shared arrays is detached
            // from the writer outward.
            BeforeOnChange += copy.BeforeOriginalChange;
            return copy;
        }

        public void ResetHasChanges()
        {
            used.ClearAllBits();
            changed.ClearAllBits();
        }

        public bool HasChanges
        {
            get
            {
                return !used.IsUnionEmpty(changed);
            }
        }

        public void Merge(GraphLessTypesFlow other)
        {
            FireBeforeChange();
            // Copies must detach before this flow writes so they keep the old values; the array
            // must also be private before the loop.
            CopyOnUpdate();
            for (int i = 0; i < data.Length; i++)
            {
                // Merges slot by slot, so both flows must have the same variable count; read and
                // write marks are combined as well.
                data[i] = data[i].Merge(other.data[i], false);
            }
            MergeChangesFrom(other);
        }

        private void CopyOnUpdate()
        {
            // Only a flow still sharing an array needs a private one; after that, writes go
            // straight into its own array.
            if (!isCopy) return;
            var originalData = data;
            data = dataPool.GetInstance();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = originalData[i];
            }
            isCopy = false;
        }

        public void MergeChangesFrom(GraphLessTypesFlow other)
        {
            used.Or(other.used);
            changed.Or(other.changed);
        }

        public void Copy(GraphLessTypesFlow source)
        {
            FireBeforeChange();
            CopyOnUpdate();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = source.data[i];
            }
        }

        /// <summary>
        /// Only the type data is compared; the used and changed marks are not.
        /// </summary>
        public bool Equals(GraphLessTypesFlow other)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (!data[i].Equals(other.data[i])) return false;
            }
            return true;
        }

        public void Dispose()
        {
            // Every flow returns its own flags. A copy never owned its array; the original returns
            // it to the pool once the copies still sharing it have taken their own.
            flagsPool.PoolInstance(used);
            flagsPool.PoolInstance(changed);
            if (isCopy) return;
            FireBeforeChange();
            dataPool.PoolInstance(data);
        }

        void FireBeforeChange()
        {
            if (BeforeOnChange != null) BeforeOnChange();
            // Every copy told has now taken its own array and never shares again.
            BeforeOnChange = null;
        }

        /// <summary>
        /// Runs in a copy when the flow it shares with is about to write, so the copy keeps the
        /// values as they were.
        /// </summary>
        void BeforeOriginalChange()
        {
            if (!isCopy) return;

            // This copy's own copies are told first, so they capture the shared array before this
            // copy moves off it.
            FireBeforeChange();
            var originalData = data;
            data = dataPool.GetInstance();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = originalData[i];
            }
            isCopy = false;
        }

        NoArgsHandler BeforeOnChange;


        public void SetTypeInfo(int varIdx, ExTypeInfo typeInfo)
        {
            // Writing an equal value does nothing, so no array is copied and the variable is not
            // marked changed.
            if (data[varIdx].Equals(typeInfo)) return;
            FireBeforeChange();
            CopyOnUpdate();
            data[varIdx] = typeInfo;
            changed[varIdx] = true;
        }

        public ExTypeInfo GetTypeInfo(int varIdx, bool lValueCtx)
        {
            // Reads in an lvalue context, such as assignment targets, do not mark a variable as
            // used.
            if (!lValueCtx) used[varIdx] = true;
            return data[varIdx];
        }

        public void KillAll()
        {
            // Every slot is marked changed and set to AnyType. Clear below does the same with the
            // default type.
            changed.SetAllBits();
            FireBeforeChange();
            CopyOnUpdate();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = ExTypeInfo.AnyType;
            }
        }

        public void Clear()
        {
            changed.SetAllBits();
            FireBeforeChange();
            CopyOnUpdate();
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = default(ExTypeInfo);
            }
        }

        public void Merge(ITypesDataFlow other)
        {
            Merge((GraphLessTypesFlow)other);
        }

        public void Copy(ITypesDataFlow source)
        {
            Copy((GraphLessTypesFlow)source);
        }

        public bool Equals(ITypesDataFlow other)
        {
            return Equals((GraphLessTypesFlow)other);
        }

        public override bool Equals(object obj)
        {
            var td = obj as GraphLessTypesFlow;
            return td != null && Equals(td);
        }

        public override int GetHashCode()
        {
            // Starts with the length and XORs the hash of each slot, which stays consistent with
            // Equals since both depend only on the data.
            var toReturn = data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                toReturn ^= data[i].GetHashCode();
            }
            return toReturn;
        }

        public override string ToString()
        {
            // Shows each slot's bits joined by "|", followed by the used and changed vectors.
            return String.Join("|", data.Select((x) => x.ToBitsString())) + "  used: " + used + "; changed: " + changed;
        }
    }
}
