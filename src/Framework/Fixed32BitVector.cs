/*
 * Packs up to 32 flags into one UInt32 and gives per-index access plus whole-word set operations
 * (union, intersection, difference, xor, negation) that change the stored word in place. Indices
 * above 30 all fall onto bit 31, so that bit is one flag shared by every larger index. Being a
 * struct, mutating calls change only the copy they run on.
 */
namespace PHP.ControlFlow.Framework
{
	#region Using Directives

	using System;

	#endregion

	/// <summary>
	/// Vector of maximally 32 true or false values.
	/// </summary>
	[Serializable]
	public struct Fixed32BitVector : IEquatable<Fixed32BitVector>, IEquatable<UInt32>
	{
		#region Constants

		public const Int32 Size = 32;
		/// <summary>
		/// Highest index with a bit of its own; every index from 31 up uses bit 31.
		/// </summary>
		public const Int32 LastUniqueIndex = Size - 2;

		#endregion

		#region Fields

		private UInt32 data;

		#endregion

		#region Constructors

		/// <summary>
		/// Creates new vector from the given data.
		/// </summary>
		public Fixed32BitVector(UInt32 data)
		{
			this.data = data;
		}

		#endregion

		#region Functions

		// Does not check index!
		public Boolean GetUnchecked(Int32 index)
		{
			return ((this.data & (1 << index)) != 0);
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
				// Clearing an index above 30 is ignored because bit 31 is shared; setting one,
				// e.g. index 40, sets bit 31.
				if (index > LastUniqueIndex)
				{
					if (!value)
						return;
					index = Size - 1;
				}
				if (value)
					this.data |= (UInt32)1 << index;
				else
					this.data &= ~((UInt32)1 << index);
			}
		}

		#endregion

		#region AccessMethods

		public void AddMask(UInt32 mask)
		{
			this.data |= mask;
		}

		public void RemoveMask(UInt32 mask)
		{
			this.data &= ~mask;
		}

		/// <summary>
		/// True when any bit of the mask is set, not only when all are; e.g. data 0b0100 with mask
		/// 0b0110 gives true.
		/// </summary>
		public Boolean ContainsMask(UInt32 mask)
		{
			return (this.data & mask) != 0;
		}

		public Boolean EqualsTo(UInt32 mask)
		{
			return this.data == mask;
		}

		/// <summary>
		/// Compares only the low 32 - shift bits; e.g. data 0b1011, mask 0b0011, shift 30 leaves
		/// 0b11 on both sides, so true.
		/// </summary>
		public Boolean ShiftLeftEqualsTo(UInt32 mask, Int32 shift)
		{
			return (this.data << shift) == (mask << shift);
		}

		public Boolean ShiftRightEqualsTo(UInt32 mask, Int32 shift)
		{
			return (this.data >> shift) == (mask >> shift);
		}

		public void Union(Fixed32BitVector other)
		{
			this.data |= other.data;
		}

		public void Difference(Fixed32BitVector other)
		{
			RemoveMask(other.data);
		}

		public void Xor(Fixed32BitVector other)
		{
			this.data ^= other.data;
		}

		public void Intersection(Fixed32BitVector other)
		{
			this.data &= other.data;
		}

		/// <summary>
		/// A first pass counts set indices to size the array, a second fills it; with bit 31 set
		/// and maxIndex 34 the result ends 31, 32, 33.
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

		#region Object Overrides

		public override String ToString()
		{
			// The Int32 cast prints the raw bit pattern without leading zeros, e.g. 5 gives 101.
			return Convert.ToString((Int32)this.data, 2);
		}

		public override Int32 GetHashCode()
		{
			return (Int32)this.data;
		}

		public override Boolean Equals(Object obj)
		{
			return (obj is Fixed32BitVector) && Equals((Fixed32BitVector)obj);
		}

		#endregion

		#region IEquatable<UInt32> Members

		public Boolean Equals(UInt32 other)
		{
			return this.data == other;
		}

		#endregion

		#region IEquatable<Fixed32BitVector> Members

		public Boolean Equals(Fixed32BitVector other)
		{
			return this.data == other.data;
		}

		#endregion

		#region Operators

		public static Boolean operator ==(Fixed32BitVector a, Fixed32BitVector b)
		{
			return a.Equals(b);
		}

		public static Boolean operator !=(Fixed32BitVector a, Fixed32BitVector b)
		{
			return !(a == b);
		}

		#endregion

		public void Negation()
		{
			this.data = ~this.data;
		}
	}
}
