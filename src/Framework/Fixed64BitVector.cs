/*
 * Keeps up to 64 flags in one UInt64 with the same layout as the 32-bit vector: per-index access
 * through the indexer, and set operations that rewrite the word in place. Indices above 62 all map
 * to bit 63, which serves as one flag shared by all larger indices. As a struct, its mutating
 * methods affect only the instance they are called on.
 */
namespace PHP.ControlFlow.Framework
{
	#region Using Directives

	using System;

	#endregion

	/// <summary>
	/// Vector of maximally 64 true or false values.
	/// </summary>
	[Serializable]
	public struct Fixed64BitVector : IEquatable<Fixed64BitVector>, IEquatable<UInt64>
	{
		#region Constants

		public const Int32 Size = 64;
		/// <summary>
		/// Indices 0 to 62 each own a bit; anything higher shares bit 63.
		/// </summary>
		public const Int32 LastUniqueIndex = Size - 2;

		#endregion

		#region Fields

		private UInt64 data;

		#endregion

		#region Constructors

		/// <summary>
		/// Creates new vector from the given data.
		/// </summary>
		public Fixed64BitVector(UInt64 data)
		{
			this.data = data;
		}

		#endregion

		#region Functions

		/// <summary>
		/// Exposes the raw word to code in the same assembly, for use where the indexer or masks
		/// are not enough.
		/// </summary>
		internal UInt64 GetData()
		{
			return this.data;
		}

		// Does not check index!
		public Boolean GetUnchecked(Int32 index)
		{
			return ((this.data & ((UInt64)1 << index)) != 0);
		}

		#endregion

		#region Properties

		public Boolean this[Int32 index]
		{
			get
			{
				if (index > LastUniqueIndex)
					index = Size - 1;
				return GetUnchecked(index);
			}
			set
			{
				// Setting an index above 62 sets bit 63, but clearing one is ignored so other high
				// indices stay set.
				if (index > LastUniqueIndex)
				{
					if (!value)
						return;
					index = Size - 1;
				}
				if (value)
					this.data |= (UInt64)1 << index;
				else
					this.data &= ~((UInt64)1 << index);
			}
		}

		/// <summary>
		/// Counts first to size the array, then fills it in index order; if bit 63 is set, every
		/// index from 63 to maxIndex - 1 appears.
		/// </summary>
		public Int32[] ToArray(Int32 maxIndex)
		{
			Int32 count = 0;
			for (Int32 k = 0; k < maxIndex; ++k)
			{
				if (this[k])
					++count;
			}

			Int32[] indexes = new Int32[count];
			count = 0;
			for (Int32 k = 0; k < maxIndex; ++k)
			{
				if (this[k])
					indexes[count++] = k;
			}
			return indexes;
		}

		#endregion

		#region AccessMethods

		public void AddMask(UInt64 mask)
		{
			this.data |= mask;
		}

		public void RemoveMask(UInt64 mask)
		{
			this.data &= ~mask;
		}

		public Boolean ContainsMask(UInt64 mask)
		{
			return (this.data & mask) != 0;
		}

		public Boolean EqualsTo(UInt64 mask)
		{
			return this.data == mask;
		}

		public Boolean ShiftLeftEqualsTo(UInt64 mask, Int32 shift)
		{
			return (this.data << shift) == (mask << shift);
		}

		/// <summary>
		/// Ignores the low shift bits; e.g. data 0b1101, mask 0b1100, shift 2 compares 0b11 with
		/// 0b11 and gives true.
		/// </summary>
		public Boolean ShiftRightEqualsTo(UInt64 mask, Int32 shift)
		{
			return (this.data >> shift) == (mask >> shift);
		}

		public void Union(Fixed64BitVector other)
		{
			this.data |= other.data;
		}

		public void Intersection(Fixed64BitVector other)
		{
			this.data &= other.data;
		}

		public void Xor(Fixed64BitVector other)
		{
			this.data ^= other.data;
		}

		public void Difference(Fixed64BitVector other)
		{
			RemoveMask(other.data);
		}

		public void Negation()
		{
			this.data = ~this.data;
		}

		#endregion

		#region Object Overrides

		public override String ToString()
		{
			return Convert.ToString((Int64)this.data, 2);
		}

		public override Int32 GetHashCode()
		{
			// Truncates to the low 32 bits, so vectors differing only in bits 32 to 63 share a
			// hash code.
			return (Int32)this.data;
		}

		public override Boolean Equals(Object obj)
		{
			return (obj is Fixed64BitVector) && Equals((Fixed64BitVector)obj);
		}

		#endregion

		#region IEquatable<UInt64> Members

		public Boolean Equals(UInt64 other)
		{
			return this.data == other;
		}

		#endregion

		#region IEquatable<Fixed64BitVector> Members

		public Boolean Equals(Fixed64BitVector other)
		{
			return this.data == other.data;
		}

		#endregion

		#region Operators

		public static Boolean operator ==(Fixed64BitVector a, Fixed64BitVector b)
		{
			return a.Equals(b);
		}

		public static Boolean operator !=(Fixed64BitVector a, Fixed64BitVector b)
		{
			return !(a == b);
		}

		#endregion
	}
}
