using System;
using System.Text;

namespace PHP.ControlFlow.Framework
{
    /// <summary>
    /// This class represents array of bits. Size of the bit vector is given in constructor and is fixed.
    /// </summary>
    public class BitVector : IEquatable<BitVector>
    {
        /// <summary>
        /// Size of the item (we use bytes as items).
        /// </summary>
        private const int ItemSize = 8;

        /// <summary>
        /// Data - array of bytes.
        /// </summary>
        private byte[] data;

        /// <summary>
        /// Constructs default bit vector with given size. Size is maximum size in bits.
        /// </summary>
        public BitVector(int size)
        {
            // Rounds up to whole bytes: size 10 gives 2 bytes, so Size reports 16, not 10.
            int length = size / ItemSize;
            // is there any single bit out of given byte array?
            if (size % ItemSize != 0)
                length++;
            this.data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                this.data[i] = 0;
            }
        }

        public bool IsValid { get { return this.data != null; } }

        /// <summary>
        /// Rounded capacity in bits, which can exceed the size passed in.
        /// </summary>
        public int Size { get { return this.data.Length * ItemSize; } }

        public bool this[int index]
        {
            get
            {
                // Bit i lives in byte i / 8 at bit i % 8; index 10 is bit 2 of byte 1.
                return (this.data[index / ItemSize] & 1 << (index % ItemSize)) != 0;
            }
            set
            {
                if (value)
                    this.data[index / ItemSize] |= (byte)(1 << (index % ItemSize));
                else
                    this.data[index / ItemSize] &= (byte)~(1 << (index % ItemSize));
            }
        }

        /// <summary>
        /// Sets all bits to one.
        /// </summary>
        public void SetAllBits()
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = 0xff;
            }
        }

        /// <summary>
        /// Sets all bits to zero.
        /// </summary>
        public void ClearAllBits()
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = 0;
            }
        }

        /// <summary>
        /// Clears range of data items.
        /// </summary>
        public void FastClearRange(int startByteIdx, int endByteIdx)
        {
            // The end index is exclusive and counts bytes, not bits.
            for (int i = startByteIdx; i < endByteIdx; i++)
            {
                this.data[i] = 0;
            }
        }

        /// <summary>
        /// Performs AND between this bit vector and other bit vector.
        /// </summary>
        public void And(BitVector other)
        {
            // we assume, that both bit vectors have the same size.
            for (int i = 0; i < this.data.Length; i++)
            {
                // The operations assume equal sizes; a shorter other throws
                // IndexOutOfRangeException.
                this.data[i] &= other.data[i];
            }
        }

        /// <summary>
        /// Performs OR between this bit vector and other bit vector.
        /// </summary>
        public void Or(BitVector other)
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] |= other.data[i];
            }
        }

        /// <summary>
        /// Copies contents of this bit vector to destination bit vector.
        /// </summary>
        public void CopyTo(BitVector dest)
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                dest.data[i] = this.data[i];
            }
        }

        /// <summary>
        /// Negates this bit vector.
        /// </summary>
        public void Negate()
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                this.data[i] = (byte)~this.data[i];
            }
        }

        /// <summary>
        /// Sets given variable index bit to given value.
        /// </summary>
        public void SetVariableBit(int varIdx, int bitIdx, int varSlotSize, bool value)
        {
            // Each variable owns a slot of varSlotSize bits starting at varIdx * varSlotSize; slot
            // size 8 puts bit 3 of variable 2 at index 19.
            this[varIdx * varSlotSize + bitIdx] = value;
        }

        /// <summary>
        /// Clears all variable bits (sets them to zero).
        /// </summary>
        public void ClearVariableBits(int varIdx, int varSlotSize)
        {
            // Byte-wise clearing is exact only when varSlotSize is a multiple of 8; with 12 the
            // start is rounded down and just one byte is cleared.
            int byteStartIdx = varIdx * varSlotSize / ItemSize;
            this.FastClearRange(byteStartIdx, byteStartIdx + varSlotSize / ItemSize);
        }

        /// <summary>
        /// Determines, whether this bit vector is empty union with the other bit vector (AND is empty).
        /// </summary>
        public bool IsUnionEmpty(BitVector other)
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                // Despite the name, this tests whether the intersection is empty.
                if ((this.data[i] & other.data[i]) != 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Determines, whether this bit vector is equal to other bit vector.
        /// </summary>
        /// <param name="other">Second bit vector.</param>
        /// <returns>True, when both bit vectors store the same contents.</returns>
        public bool Equals(BitVector other)
        {
            for (int i = 0; i < this.data.Length; i++)
            {
                if (this.data[i] != other.data[i])
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Hashes the contents, so vectors that are Equals give the same hash code.
            int hash = 0;
            for (int i = 0; i < this.data.Length; i++)
                hash = hash * 31 + this.data[i];
            return hash;
        }

        public override bool Equals(object obj)
        {
            var bitVector = obj as BitVector;
            if (bitVector == null)
                return false;
            // Lengths are checked here but not in Equals(BitVector), which assumes equal sizes.
            if (bitVector.data.Length != this.data.Length)
                return false;
            return this.Equals(bitVector);
        }
        

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < this.data.Length; i++)
            {
                // Each byte is printed with its bit 0 rightmost.
                sb.Append(ToBase2(this.data[i]) + "|");
            }
            return sb.ToString();
        }

        private static string ToBase2(byte data)
        {
            var result = Convert.ToString(data, 2);
            for (int i = result.Length; i < 8; i++)
            {
                result = "0" + result;
            }
            return result;
        }
    }
}
