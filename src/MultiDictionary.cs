/*
 * Maps each key to one or more values. A lone value is stored directly, and it is replaced by a
 * List only when a second value arrives. The indexer hides this by wrapping a single value in a
 * one-element array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.ControlFlow
{
    /// <summary>
    /// Stores pairs (TKey,TValue), that can possibly contain multiple different TValues for a single TKey.
    /// </summary>
    public class MultiDictionary<TKey, TValue> where TValue : class
    {
	    private Dictionary<TKey, object> data;
			
	    public MultiDictionary() {
		    data = new Dictionary<TKey, object>();
	    }

	    public IEnumerable<TKey> Keys {
		    get {
			    return data.Keys;
		    }
	    }

	    public IEnumerable<TValue> this[TKey key] {
		    get {
			    object obj;
			    if (!data.TryGetValue(key, out obj))
				    return Enumerable.Empty<TValue>();
			    // The `as` test tells a single stored value from a list, which the class
			    // constraint on TValue allows.
			    TValue value = obj as TValue;
			    if (value != null)
				    return new TValue[] { value };
			    return (IEnumerable<TValue>)obj;
		    }
	    }

	    public void Add(TKey key, TValue value) {
		    object obj;
		    if (!data.TryGetValue(key, out obj)) {
			    data[key] = value;
			    return;
		    }
		    List<TValue> list = obj as List<TValue>;
		    if (list != null) {
			    list.Add(value);
			    return;
		    }
		    // For example, Add(k, a) stores a itself, and a later Add(k, b) replaces it with the
		    // list [a, b].
		    list = new List<TValue>();
		    list.Add((TValue)obj);
		    list.Add(value);
		    data[key] = list;
	    }

	    public void Remove(TKey key, TValue value) {
		    // The indexer throws KeyNotFoundException for a key that is absent. A single stored
		    // value that equals value drops the whole key.
		    object obj = data[key];
		    if (obj.Equals(value)) {
			    data.Remove(key);
			    return;
		    }
		    var list = obj as List<TValue>;
		    if (list != null)
			    list.Remove(value);
	    }

        public void Remove(TKey key, Predicate<TValue> pred)
        {
		    object obj = data[key];
		    TValue value = obj as TValue;
		    if (value != null && pred(value)) {
			    data.Remove(key);
			    return;
		    }
		    List<TValue> list = obj as List<TValue>;
		    if (list != null)
			    list.RemoveAll(pred);
	    }
    }
}
