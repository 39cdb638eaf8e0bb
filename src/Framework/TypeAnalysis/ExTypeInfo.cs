/*
 * Represents an inferred PHP type as one 64-bit vector, so union, intersection and difference of
 * types reduce to bitwise operations on it. The low bits hold primitive type codes and two flag
 * bits follow them. The remaining bits each stand for a class registered in a TypeInfoContext.
 * Class bits only have meaning relative to the context that assigned their indices, which is why
 * class queries take a context and ToDifferentContext remaps them. Operations build the result
 * from this instance's vector and return a new ExTypeInfo. The mismatch checks and Intersection
 * use ITypeTables for subclass relations that the bits alone cannot show.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.TypeAnalysis
{
    [Serializable]
    public struct ExTypeInfo : IEquatable<ExTypeInfo>
    {
        const int StartOfPhpTypesIndex = 0;

        /// <summary>
        /// These values are derived from the enum once, in the static constructor, and every mask
        /// and index below depends on them.
        /// </summary>
        static int PhpTypeCodeHighestValue;
        /// <summary>
        /// Equal to the number of type-code bits, and also the position of the first flag bit;
        /// IsOfType uses it as a count.
        /// </summary>
        static int TypeCodesAndFlagsPartIndex;
        static int TypeHintTypeCodeShift;
        static ulong TypeHintTypeCodeMask;
        static ulong IncludesSubclassesMask;
        static int StartOfTypeRefsIndex;
        /// <summary>
        /// Covers every bit below the class region (type codes plus both flags), so removing it
        /// leaves only class bits and adding its complement sets every class bit.
        /// </summary>
        static ulong TypeCodesAndFlagsPartMask;
        /// <summary>
        /// Covers only the type-code bits, from bit 0 up to the highest code.
        /// </summary>
        static ulong PhpTypeCodesMask;

        /// <summary>
        /// The whole state of the value; a default instance has no bits set and therefore counts as
        /// uninitialized.
        /// </summary>
        Fixed64BitVector data;

        /// <summary>
        /// Only the Unknown code bit is set; IsAnyType tests that bit alone, so any value carrying
        /// it behaves as the universal type.
        /// </summary>
        public static readonly ExTypeInfo AnyType = new ExTypeInfo { data =
            new Fixed64BitVector(GetTypeCodeMask(PhpTypeCode.Unknown))
        };

        static ExTypeInfo()
        {
            // The enum must have byte as its underlying type, or the unboxing cast throws inside
            // the type initializer. Bits 0 up to this value hold type codes. The type-hint flag,
            // the includes-subclasses flag and one bit per context class follow. With a highest
            // code of 14, the hint is bit 15 and the subclasses flag bit 16. Classes then start at
            // bit 17, leaving room for 47 of them.
            PhpTypeCodeHighestValue = Enum.GetValues(typeof(PhpTypeCode)).Cast<byte>().Max();

            TypeCodesAndFlagsPartIndex = PhpTypeCodeHighestValue + 1;
            TypeHintTypeCodeShift = PhpTypeCodeHighestValue + 1;
            TypeHintTypeCodeMask = 1ul << TypeHintTypeCodeShift;
            IncludesSubclassesMask = 1ul << (PhpTypeCodeHighestValue + 2);
            StartOfTypeRefsIndex = PhpTypeCodeHighestValue + 3;

            // Sets bits 0 up to StartOfTypeRefsIndex - 1, so with a highest code of 14 the mask
            // covers bits 0 to 16.
            for (int i = 0; i < StartOfTypeRefsIndex; i++)
            {
                TypeCodesAndFlagsPartMask |= 1ul << i;
            }

            PhpTypeCodesMask = 0ul;

            // The loop bound is inclusive so that the highest code's own bit is part of the mask.
            for (int i = 0; i <= PhpTypeCodeHighestValue; i++)
            {
                PhpTypeCodesMask |= 1ul << i;
            }
        }

        /// <summary>
        /// Wraps an existing vector as is; no layout checks are applied, so the caller owns bit
        /// consistency.
        /// </summary>
        public ExTypeInfo(Fixed64BitVector data)
            : this()
        {
            this.data = data;
        }

        public ExTypeInfo(ulong data)
            : this(new Fixed64BitVector(data))
        {
        }

        public ExTypeInfo(ExTypeInfo other)
            : this(other.data)
        {
        }

        public static ExTypeInfo GetTypeInfo(PhpTypeCode typeCode)
        {
            // Starts from an empty vector, so the result holds only the given code, with no flags
            // and no classes.
            return new ExTypeInfo(0ul).AddTypeCode(typeCode);
        }

        public static ExTypeInfo GetTypeInfo(PhpTypeCode typeCode1, PhpTypeCode typeCode2)
        {
            return new ExTypeInfo(0ul).AddTypeCode(typeCode1).AddTypeCode(typeCode2);
        }

        public static ExTypeInfo GetTypeInfo(params PhpTypeCode[] typeCodes)
        {
            var info = new ExTypeInfo(0ul);

            foreach (var typeCode in typeCodes)
            {
                info = info.AddTypeCode(typeCode);
            }

            return info;
        }

        /// <summary>
        /// Goes through AddType, so a root-namespace Closure becomes the callable code rather than
        /// a class bit.
        /// </summary>
        public static ExTypeInfo GetTypeInfo(TypeRef type, TypeInfoContext context)
        {
            return new ExTypeInfo(0ul).AddType(type, context);
        }

        /// <summary>
        /// Calls are compiled only in builds that define DEBUG; the body itself does nothing.
        /// </summary>
        [Conditional("DEBUG")]
        public void SetTypeContext(ExTypeInfo exTypeInfo)
        {
        }

        [Conditional("DEBUG")]
        public void SetTypeContext(TypeInfoContext ctx)
        {
        }

        public bool IsUninitialized
        {
            get
            {
                // Ignores the type-hint flag, the Object code and the subclasses flag, so a value
                // carrying only those still reports as uninitialized; any other code or any class
                // bit makes it initialized.
                var mask = data;
                mask.RemoveMask(TypeHintTypeCodeMask);
                mask.RemoveMask(GetTypeCodeMask(PhpTypeCode.Object));
                mask.RemoveMask(IncludesSubclassesMask);
                return mask.EqualsTo(0ul);
            }
        }

        public bool IsAnyType
        {
            get
            {
                return data[GetTypeCodeIndex(PhpTypeCode.Unknown)];
            }
        }

        public IEnumerable<PhpTypeCode> TypeCodes
        {
            get
            {
                // Walks only the type-code region and skips Unknown, so the any-type marker is
                // never reported as a code while Object and UnknownObject can be.
                for (int i = 0; i <= PhpTypeCodeHighestValue; i++)
                {
                    if (i != GetTypeCodeIndex(PhpTypeCode.Unknown) && data.GetUnchecked(i))
                        yield return (PhpTypeCode)i;
                }
            }
        }

        public IEnumerable<TypeRef> GetTypes(TypeInfoContext context)
        {
            // The upper bound comes from the context's type count, so class bits beyond it are
            // never read.
            for (int i = StartOfTypeRefsIndex; i < StartOfTypeRefsIndex + context.TypesCount; i++)
            {
                if (data[i])
                    yield return GetTypeRef(i, context);
            }
        }

        public bool IsAnyObject
        {
            get { return HasTypeCode(PhpTypeCode.UnknownObject); }
        }

        public bool IsObject
        {
            // A value with the UnknownObject code counts as any object, not as a concrete object,
            // even when classes are also set.
            get { return HasTypeCode(PhpTypeCode.Object) && !HasTypeCode(PhpTypeCode.UnknownObject); }
        }

        public bool IsTypeHint
        {
            get { return data.ContainsMask(TypeHintTypeCodeMask); }
        }

        public bool IncludesSubclasses
        {
            get { return data.ContainsMask(IncludesSubclassesMask); }
        }

        public bool HasTypeCode(PhpTypeCode typeCode)
        {
            return data[GetTypeCodeIndex(typeCode)];
        }

        public bool HasType(TypeRef type, TypeInfoContext context)
        {
            int index = GetTypeIndex(type, context);

            // If the context yields a negative index, the computed bit lies before the class
            // region and the type is reported absent instead of reading a code or flag bit.
            if (index < StartOfTypeRefsIndex)
                return false;

            return data[index];
        }

        public bool IsOfType(PhpTypeCode typeCode)
        {
            // The shift is the vector size minus the number of type-code bits, 64 - 15 = 49 when
            // the highest code is 14.
            return data.ShiftLeftEqualsTo(GetTypeCodeMask(typeCode), Fixed64BitVector.Size - TypeCodesAndFlagsPartIndex);
        }

        public bool IsOfType(TypeRef type, TypeInfoContext context)
        {
            // Both the Object code and the class test must pass; the class mask is compared after
            // shifting by the highest type code.
            return IsOfType(PhpTypeCode.Object) && data.ShiftRightEqualsTo(GetTypeMask(type, context), PhpTypeCodeHighestValue);
        }

        public bool IsNotOfType(PhpTypeCode code, bool includeTypeHints)
        {
            // The any type is never reported as excluding a code.
            if (IsAnyType)
                return false;

            // When type hints are not included, a hinted value is never reported as excluding a
            // code.
            if (!includeTypeHints && IsTypeHint)
                return false;

            return !data[GetTypeCodeIndex(code)];
        }

        public bool IsOfType(PhpTypeCode code, bool includeTypeHints)
        {
            if (!includeTypeHints)
                return IsOfType(code);

            // With type hints included, the hint bit is cleared on a copy before the same
            // single-code check runs.
            var clone = new ExTypeInfo(this);
            clone.data[TypeHintTypeCodeShift] = false;
            return clone.IsOfType(code);
        }

        public TypeRef GetExactlyOneType(TypeInfoContext ctx, bool includeTypeHints = false, bool ignoreIncludeSubclasses = false)
        {
            // Any of these states leaves no single known class: the any type, any object, a hint
            // the caller did not include, or an object value that also admits subclasses.
            if (IsAnyType || IsAnyObject || !includeTypeHints && IsTypeHint ||
                !ignoreIncludeSubclasses && HasTypeCode(PhpTypeCode.Object) && IncludesSubclasses)
                return null;
            
            TypeRef singleType = null;

            // Returns null as soon as a second class bit appears, and also when no class bit is
            // set at all.
            foreach (var typeRef in GetTypes(ctx))
            {
                if (singleType == null)
                {
                    singleType = typeRef;
                }
                else if (singleType != null)
                {
                    return null;
                }
            }

            return singleType;
        }

        public bool MustBeTypeMismatch(ExTypeInfo actual, TypeInfoContext ctx, ITypeTables typeTables)
        {
            if (actual.IsAnyType || IsAnyType)
                return false;

            // This instance is the side being matched against and actual is the value checked;
            // both keep only their type codes, without the Object code.
            Fixed64BitVector other = actual.data, mine = data;
            other.RemoveMask(~PhpTypeCodesMask | GetTypeCodeMask(PhpTypeCode.Object));
            mine.RemoveMask(~PhpTypeCodesMask | GetTypeCodeMask(PhpTypeCode.Object));
            // Widens actual before the comparison: an integer may satisfy a double, and a string
            // or array may satisfy a callable; with this = {Double} and actual = {Integer}, the
            // sets overlap and no mismatch is reported.
            other[GetTypeCodeIndex(PhpTypeCode.Double)] |= other[GetTypeCodeIndex(PhpTypeCode.Integer)];
            other[GetTypeCodeIndex(PhpTypeCode.PhpCallable)] |= other[GetTypeCodeIndex(PhpTypeCode.String)] ||
                other[GetTypeCodeIndex(PhpTypeCode.PhpArray)];
            // A concrete-class side also accepts an actual value of unknown object type.
            mine[GetTypeCodeIndex(PhpTypeCode.UnknownObject)] |= HasTypeCode(PhpTypeCode.Object);
            mine.Intersection(other);

            if (!mine.EqualsTo(0ul)) // exists matching type
                return false;

            // does not have any matching types and neither of them is object type
            if (!IsAnyObject && !IsObject)
                return true;

            // or other is not object and any other type
            if (!actual.IsAnyObject && !actual.IsObject)
                return true;

            // IsObject == true so maybe some matching class

            if (IsAnyObject || actual.IsAnyObject)
                return false;

            // Both sides reach here with concrete object types, so only their class bits are
            // compared.
            other = actual.data;
            mine = data;
            other.RemoveMask(TypeCodesAndFlagsPartMask);
            mine.RemoveMask(TypeCodesAndFlagsPartMask);
            mine.Intersection(other);

            if (!mine.EqualsTo(0ul)) // exists possibly matching types
                return false;

            // there are no possibly matching types
            // i.e. object's type refs are disjunct
            // must be type mismatch if none of theirs subclasses are base class of mine

            var thisTypes = this.GetTypes(ctx).ToArray();

            // Any relation IsSubType does not deny between a class of this side and an actual
            // class keeps the mismatch uncertain, so the answer is false.
            foreach (var type in actual.GetTypes(ctx))
            {
                foreach (var thisType in thisTypes)
                {
                    if (typeTables.IsSubType(thisType.QualifiedName, type.QualifiedName) != false)
                        return false;
                }
            }

            return true;
        }

        public bool MayBeTypeMismatch(ExTypeInfo actual, TypeInfoContext ctx, ITypeTables typeTables)
        {
            if (actual.IsAnyType || IsAnyType)
                return false;

            // Unlike MustBeTypeMismatch, here this side is widened: a double accepts integers, and
            // a string or array accepts callables.
            Fixed64BitVector other = actual.data, mine = data;
            other.RemoveMask(~PhpTypeCodesMask | GetTypeCodeMask(PhpTypeCode.Object));
            mine.RemoveMask(~PhpTypeCodesMask | GetTypeCodeMask(PhpTypeCode.Object));
            mine[GetTypeCodeIndex(PhpTypeCode.Integer)] |= mine[GetTypeCodeIndex(PhpTypeCode.Double)];
            mine[GetTypeCodeIndex(PhpTypeCode.PhpCallable)] |= mine[GetTypeCodeIndex(PhpTypeCode.String)] ||
                mine[GetTypeCodeIndex(PhpTypeCode.PhpArray)];
            // If adding this side's codes to actual leaves the vectors equal, every code of actual
            // is already covered; a differing result means actual has a code this side does not
            // accept.
            other.Union(mine);

            if (!other.Equals(mine)) // exists non-matching type
                return true;

            // Any object on this side accepts every class, so the class check is skipped.
            if (IsAnyObject)
                return false;

            // this is object type, check subclasses (other's must be also object)

            var thisTypes = this.GetTypes(ctx).ToArray();

            // Each class of actual needs at least one class of this side with a subtype relation
            // IsSubType does not deny; a single class without one is enough to report a possible
            // mismatch.
            foreach (var type in actual.GetTypes(ctx))
            {
                bool foundParentOrChildForThis = false;

                foreach (var thisType in thisTypes)
                {
                    var isSub = typeTables.IsSubType(thisType.QualifiedName, type.QualifiedName);

                    if (isSub != false)
                    {
                        foundParentOrChildForThis = true;
                        break;
                    }
                }

                if (!foundParentOrChildForThis)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Built on MayBeTypeMismatch, so it inherits its widening of doubles to integers and of
        /// strings or arrays to callables.
        /// </summary>
        public bool IsSuperset(ExTypeInfo exTypeInfo, TypeInfoContext ctx, ITypeTables tables)
        {
            return !MayBeTypeMismatch(exTypeInfo, ctx, tables);
        }

        public ExTypeInfo MakeTypeHint()
        {
            var ret = data;
            ret[TypeHintTypeCodeShift] = true;
            return new ExTypeInfo(ret);
        }

        public ExTypeInfo AddTypeCode(PhpTypeCode typeCode)
        {
            var data = this.data; data[GetTypeCodeIndex(typeCode)] = true; return new ExTypeInfo(data);
        }

        public ExTypeInfo RemoveTypeCode(PhpTypeCode typeCode)
        {
            var data = this.data; data[GetTypeCodeIndex(typeCode)] = false; return new ExTypeInfo(data);
        }

        public ExTypeInfo AddType(TypeRef type, TypeInfoContext context)
        {
            // A root-namespace Closure is stored as the callable code, so it never takes a class
            // slot in the context.
            if (IsClosure(type))
                return AddTypeCode(PhpTypeCode.PhpCallable);

            var data = this.data;
            // The Object code is set together with the class bit, which IsObject and
            // GetExactlyOneType rely on.
            data[GetTypeCodeIndex(PhpTypeCode.Object)] = true;
            data[GetTypeIndex(type, context)] = true;
            return new ExTypeInfo(data);
        }

        /// <summary>
        /// Sets the class bit by raw context index and leaves the Object code untouched, so the
        /// caller must keep the two consistent.
        /// </summary>
        internal ExTypeInfo AddType(int typeIndex)
        {
            var data = this.data;
            data[StartOfTypeRefsIndex + typeIndex] = true;
            return new ExTypeInfo(data);
        }

        public ExTypeInfo RemoveSubclasses(TypeRef type, TypeInfoContext context, ITypeTables typeTables)
        {
            // The any type and any object have no class bits to remove, so they come back
            // unchanged.
            if (IsAnyType || IsAnyObject)
                return this;

            if (IsClosure(type))
                return RemoveTypeCode(PhpTypeCode.PhpCallable);

            var data = this.data;
            data[GetTypeIndex(type, context)] = false;

            // Only the subclasses the context reports as certain are cleared; classes that may
            // only possibly derive from the type stay set.
            foreach (var index in context.GetMustBeSubclasses(type, typeTables))
            {
                data[StartOfTypeRefsIndex + index] = false;
            }

            {
                // When no class bit remains, the Object code and the subclasses flag are dropped
                // as well, so an empty class set no longer reads as an object.
                var mask = data;
                mask.RemoveMask(TypeCodesAndFlagsPartMask);

                if (mask.Equals(0ul))
                {
                    data[GetTypeCodeIndex(PhpTypeCode.Object)] = false;
                    data.RemoveMask(IncludesSubclassesMask);
                }
            }

            return new ExTypeInfo(data);
        }

        public static ExTypeInfo GetSubclasses(TypeRef type, TypeInfoContext context, ITypeTables typeTables)
        {
            if (IsClosure(type))
                return GetTypeInfo(PhpTypeCode.PhpCallable);

            var ret = new Fixed64BitVector();

            ret[GetTypeIndex(type, context)] = true;

            // Includes every class that may derive from the type, giving an over-approximation
            // marked by the subclasses flag.
            foreach (var index in context.GetMayBeSubclasses(type, typeTables))
            {
                ret[StartOfTypeRefsIndex + index] = true;
            }

            ret[GetTypeCodeIndex(PhpTypeCode.Object)] = true;
            ret.AddMask(IncludesSubclassesMask);

            return new ExTypeInfo(ret);
        }

        public ExTypeInfo AddIncludesSubclassesFlag(TypeInfoContext context, ITypeTables typeTables = null)
        {
            // Only a concrete object gets the flag; the any type, any object and non-objects come
            // back unchanged.
            if (IsAnyType || IsAnyObject || !IsObject)
                return this;

            var data = this.data;
            data.AddMask(IncludesSubclassesMask);

            // Without type tables only the flag is added; no class bits are expanded.
            if (typeTables != null)
                data = AddKnownSubclasses(context, typeTables, data);

            return new ExTypeInfo(data);
        }

        public ExTypeInfo RemoveIncludeSubclassesFlag()
        {
            // Keys on the Object code rather than IsObject, so an any-object value also loses the
            // flag.
            if (IsAnyType || !HasTypeCode(PhpTypeCode.Object))
                return this;

            var data = this.data;
            data.RemoveMask(IncludesSubclassesMask);
            return new ExTypeInfo(data);
        }

        public ExTypeInfo Merge(ExTypeInfo other, bool uninitializedIsNull = false)
        {
            if (IsAnyType || other.IsAnyType)
                return AnyType;

            // Two uninitialized values merge to this one unchanged, flags included.
            if (IsUninitialized && other.IsUninitialized)
                return this;

            // With uninitializedIsNull, a missing value on one side counts as null, so the merge
            // is the other side plus the Null code.
            if (IsUninitialized)
            {
                if (uninitializedIsNull)
                    return other.AddTypeCode(PhpTypeCode.Null);
            }

            if (other.IsUninitialized)
            {
                if (uninitializedIsNull)
                    return AddTypeCode(PhpTypeCode.Null);
            }

            // The plain case is a bitwise union: codes, flags and classes from both sides are all
            // kept.
            var ret = data;
            ret.Union(other.data);
            return new ExTypeInfo(ret);
        }

        public ExTypeInfo Intersection(ExTypeInfo other, TypeInfoContext ctx, ITypeTables tables)
        {
            // The any type acts as the identity, so the other operand is returned unchanged.
            if (IsAnyType)
                return other;

            if (other.IsAnyType)
                return this;

            var mine = data;
            var theirs = other.data;

            // Concrete classes are first widened to their possible subclasses, so a base class on
            // one side can meet a subclass on the other.
            if (IsObject) mine = AddKnownSubclasses(ctx, tables, mine);
            if (other.IsObject) theirs = AddKnownSubclasses(ctx, tables, theirs);

            // Any object is turned into all class bits plus the Object code, so it intersects with
            // whichever classes the other side holds.
            if (IsAnyObject)
            {
                mine.AddMask(~TypeCodesAndFlagsPartMask);
                mine.AddMask(GetTypeCodeMask(PhpTypeCode.Object));
            }

            if (other.IsAnyObject)
            {
                theirs.AddMask(~TypeCodesAndFlagsPartMask);
                theirs.AddMask(GetTypeCodeMask(PhpTypeCode.Object));
            }

            // After the AND, a flag or code survives only if both sides had it.
            mine.Intersection(theirs);

            return new ExTypeInfo(mine);
        }

        public ExTypeInfo Difference(ExTypeInfo subtract)
        {
            if (IsAnyType)
                return this;

            // Removing the any type leaves the empty, uninitialized value.
            if (subtract.IsAnyType)
                return default(ExTypeInfo);

            var data = this.data;
            data.Difference(subtract.data);
            return new ExTypeInfo(data);
        }

        public ExTypeInfo ToDifferentContext(TypeInfoContext oldContext, TypeInfoContext newContext)
        {
            if (oldContext == newContext)
            {
                return this;
            }

            if (IsAnyType)
                return AnyType;

            if (IsUninitialized)
            {
                return this;
            }

            // The old context's types are registered in the new context before the class bits are
            // remapped.
            newContext.AddTypesFrom(oldContext);
            var data = this.data;

            // For any object the class bits are copied unchanged, since no specific classes need
            // remapping.
            if (!IsAnyObject)
            {
                // Every class bit is cleared first, and each class from the old context is then
                // set at its index in the new one.
                data.RemoveMask(~TypeCodesAndFlagsPartMask);

                foreach (var type in GetTypes(oldContext))
                {
                    data[GetTypeIndex(type, newContext)] = true;
                }
            }

            return new ExTypeInfo(data);
        }

        internal Fixed64BitVector GetData()
        {
            return data;
        }

        static Fixed64BitVector AddKnownSubclasses(TypeInfoContext context, ITypeTables typeTables, Fixed64BitVector data)
        {
            // The class list is taken before any bit is added, so only the classes present on
            // entry are expanded; subclasses added by the loop are not expanded again.
            var types = new ExTypeInfo(data).GetTypes(context).ToArray();

            foreach (var type in types)
            {
                foreach (var index in context.GetMayBeSubclasses(type, typeTables))
                {
                    data[StartOfTypeRefsIndex + index] = true;
                }
            }

            return data;
        }

        [Conditional("DEBUG")]
        void AssertCorrectContext(TypeInfoContext context)
        {
        }

        [Conditional("DEBUG")]
        void AssertSameContexts(ExTypeInfo other, string methodName)
        {
        }

        static TypeRef GetTypeRef(int index, TypeInfoContext context)
        {
            // Converts a vector bit position to a context index: with a highest code of 14, bit 17
            // maps to context index 0.
            return context.GetTypeRef(index - StartOfTypeRefsIndex);
        }
        
        static int GetTypeIndex(TypeRef typeRef, TypeInfoContext context)
        {
            return StartOfTypeRefsIndex + context.GetTypeIndex(typeRef);
        }

        static ulong GetTypeMask(TypeRef type, TypeInfoContext context)
        {
            return 1ul << GetTypeIndex(type, context);
        }

        /// <summary>
        /// The enum's numeric value is used directly as the bit position.
        /// </summary>
        static int GetTypeCodeIndex(PhpTypeCode typeCode)
        {
            return ((byte)typeCode);
        }

        static ulong GetTypeCodeMask(PhpTypeCode typeCode)
        {
            return 1ul << GetTypeCodeIndex(typeCode);
        }

        static bool IsClosure(TypeRef t)
        {
            var qname = t.QualifiedName;

            // Only the exact name Closure with no namespace matches; the comparison is
            // case-sensitive.
            return qname.Name.Equals("Closure") && qname.Namespaces.Length == 0;
        }

        public bool Equals(ExTypeInfo other)
        {
            return data == other.data;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ExTypeInfo))
                return false;

            return Equals((ExTypeInfo)obj);
        }

        public override int GetHashCode()
        {
            if (object.ReferenceEquals(AnyType, this))
                return 0;
            
            return data.GetHashCode();
        }

        public string ToBitsString()
        {
            return data.ToString();
        }

        public override string ToString()
        {
            if (IsAnyType)
                return "AnyType";

            return data.ToString();
        }

        /// <summary>
        /// Lists the codes and the short class names resolved through the given context, so it is
        /// only meaningful with the context that produced the bits.
        /// </summary>
        public string ToString(TypeInfoContext context)
        {
            if (IsAnyType)
                return "AnyType";

            return string.Format(
                "type codes: {0}, classes: {1}, subclasses: {2}, typehint: {3}",
                string.Join(", ", TypeCodes.Select(x => Enum.GetName(typeof(PhpTypeCode), x))),
                string.Join(", ", GetTypes(context).Select(x => x.GenericQualifiedName.QualifiedName.Name)),
                data.ContainsMask(IncludesSubclassesMask), data.ContainsMask(TypeHintTypeCodeMask));
        }
    }
}
