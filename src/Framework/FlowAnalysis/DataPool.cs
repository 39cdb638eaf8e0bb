using System;
using System.Collections.Generic;
using PHP.Core;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Framework.FlowAnalysis
{
    /// <summary>
    /// Provides a pool of instances of a given class to avoid excessive frequent memory
    /// allocations and deallocations.
    /// </summary>
    /// <typeparam name="T">Pooled (i.e. reusable) class.</typeparam>
    public class DataPool<T> where T : class
    {
        /// <summary>
        /// The factory is called only when the pool is empty.
        /// </summary>
        public DataPool(Func<T> create)
        {
            this.create = create;
        }

        public T GetInstance()
        {
            if (pool.Count > 0)
            {
                // Takes from the end, so the most recently pooled instance is reused first and
                // removal needs no shifting.
                var instance = pool[pool.Count - 1];
                pool.RemoveLast();
                return instance;
            }
            return create();
        }

        /// <summary>
        /// Instances are not reset or checked for duplicates. The caller must return each instance
        /// once and clear its state before it is reused.
        /// </summary>
        public void PoolInstance(T inst)
        {
            pool.Add(inst);
        }

        Func<T> create;
        List<T> pool = new List<T>();
    }
}
