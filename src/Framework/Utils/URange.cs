namespace PHP.ControlFlow.Framework.Utils {
	/// <summary>
	/// A run of consecutive ushort values [Start, End). A zero Length gives an empty range.
	/// </summary>
	public struct URange {
		public URange(ushort start, ushort length)
			: this() {
			Start = start;
			Length = length;
		}

		/// <summary>
		/// Start of the range.
		/// </summary>
		public ushort Start { get; private set; }

		/// <summary>
		/// Length of the range.
		/// </summary>
		public ushort Length { get; private set; }

		/// <summary>
		/// End of the range, equals to Start + Length.
		/// </summary>
		public ushort End {
			get {
				// The cast wraps past 65535. For example, Start 65530 with Length 10 gives End 4.
				return (ushort)(Start + Length);
			}
		}

		/// <summary>
		/// Gets range enumerator.
		/// </summary>
		public RangeEnumerator GetEnumerator() {
			return new RangeEnumerator(Start, End);
		}

		/// <summary>
		/// Copy the elements of the range to the array.
		/// </summary>
		public ushort[] ToArray() {
			var arr = new ushort[Length];
			for (int i = 0; i < Length; i++) {
				arr[i] = (ushort)(Start + i);
			}
			return arr;
		}

		public struct RangeEnumerator {
			ushort end, current;

			public RangeEnumerator(ushort start, ushort end) : this() {
				current = start;
				this.end = end;
			}

			/// <summary>
			/// Gets current element of the enumerator.
			/// </summary>
			public ushort Current {
				get {
					// MoveNext post-increments current, so current is one past the element just
					// produced. For example, with start 3, the first MoveNext leaves current at 4
					// and Current returns 3.
					return (ushort)(current - 1);
				}
			}

			/// <summary>
			/// Move to next element (if any)
			/// </summary>
			public bool MoveNext() {
				return current++ < end;
			}
		}
	}
}
