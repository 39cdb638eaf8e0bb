/*
 * Small extension helpers for lists, enumerables and sets: emptiness tests, removing the last list
 * item, single-item extraction that reports failure instead of throwing, and adding a range to a
 * set or checking a set for overlap with one.
 */
namespace PHP.ControlFlow.Framework.Utils
{
	using System;
	using System.Collections.Generic;

	public static class CollectionsUtils
	{
		public static IList<T> ToReadOnly<T>(this List<T> list)
		{
			return list;
		}

		public static bool Any<T>(this IList<T> list)
		{
			return list.Count > 0;
		}

		public static bool None<T>(this IList<T> list)
		{
			return list.Count == 0;
		}

		/// <summary>
		/// Removes the last item, which needs no shifting of the others.
		/// </summary>
		public static void RemoveLast<T>(this IList<T> list)
		{
			list.RemoveAt(list.Count - 1);
		}

		public static bool None<T>(this IEnumerable<T> enumeration)
		{
			// Only the first MoveNext runs, so no more than one element is read, and the
			// enumerator is disposed.
			using (var enumerator = enumeration.GetEnumerator())
			{
				return !enumerator.MoveNext();
			}
		}

		public static T SingleOrDefaultNoException<T>(this IEnumerable<T> items) where T : class
		{
			T t = null;
			foreach (var item in items)
			{
				// A null item looks the same as no item yet, so for {null, a} the result is a,
				// while two non-null items give null.
				if (t == null)
					t = item;
				else
					return null;
			}

			return t;
		}

        /// <summary>
        /// A flag tracks whether an item was taken, so null items count; empty input or two or more
        /// items give false, and after two or more t still holds the first.
        /// </summary>
        public static bool TryGetSingle<T>(this IEnumerable<T> items, out T t)
        {
            bool set = false;
            t = default(T);
            foreach (var item in items)
            {
                if (!set)
                {
                    t = item;
                    set = true;
                }
                else
                    return false;
            }
            return set;
        }

        public static void AddRange<T>(this ISet<T> set, IEnumerable<T> range)
        {
            foreach (var o in range)
                set.Add(o);
        }

        public static bool ContainsAny<T>(this ISet<T> set, IEnumerable<T> range)
        {
            foreach (var item in range)
                if (set.Contains(item))
                    return true;
            return false;
        }
	}
}
