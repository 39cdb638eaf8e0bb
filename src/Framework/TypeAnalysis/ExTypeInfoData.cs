using System;
using System.Collections.Generic;
using System.Linq;

using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.Utils;
using PHP.ControlFlow.Framework.Tables;

namespace PHP.ControlFlow.Framework.TypeAnalysis
{
    /// <summary>
    /// Represents a low-cost portable type information (contained in ProgOp's), that can be either
    /// transformed into concrete <see cref="ExTypeInfo"/>.
    /// </summary>
    public class ExTypeInfoData
    {
        /// <summary>
        /// The flags are a bit set, and None means uninitialized. AnyType sets only IsAnyType, and
        /// the IsAnyType check wins over every other flag.
        /// </summary>
        [Flags]
        private enum TypeInfoFlags : byte
        {
            None = 0,
            Initialized = 1, // flag indicating if this TypeInfo is initialized 
            IsAnyType = 2,  // "any type"

            IsTypeHint = 4,
            IncludesSubclasses = 8
        }

        TypeInfoFlags flags;

        IEnumerable<PhpTypeCode> typeCodes; // Contains PhpTypeCode.Object if typeRefs != null
        IEnumerable<TypeRef> typeRefs;

        private static readonly IEnumerable<PhpTypeCode> ObjectTypesCodeArray = new PhpTypeCode[] { PhpTypeCode.Object };

        /// <summary>
        /// "Any type" instance.
        /// </summary>
        public static readonly ExTypeInfoData AnyType = new ExTypeInfoData() { flags = TypeInfoFlags.IsAnyType };

        /// <summary>
        /// Represents uninitialized type information, that is not going to be passed on; this conforms for <see cref="flags"/> == <see cref="TypeInfoFlags.None"/>.
        /// </summary>
        public static readonly ExTypeInfoData Uninitialized = new ExTypeInfoData() { flags = TypeInfoFlags.None };

        private ExTypeInfoData() { }

        /// <summary>
        /// Both collections may be null, meaning nothing is known. Initialized is always set, so
        /// the result is never treated as uninitialized, even with no codes.
        /// </summary>
        public static ExTypeInfoData Create(IEnumerable<PhpTypeCode> typeCodes = null, IEnumerable<TypeRef> typeRefs = null,
             bool isTypeHint = false, bool includesSubclasses = false)
        {
            var bitset = TypeInfoFlags.Initialized;
            bitset = AddFlag(isTypeHint, TypeInfoFlags.IsTypeHint, bitset);
            bitset = AddFlag(includesSubclasses, TypeInfoFlags.IncludesSubclasses, bitset);

            return new ExTypeInfoData() { typeCodes = typeCodes, typeRefs = typeRefs, flags = bitset };
        }

        /// <summary>
        /// typeCodes stays null, so TypeCodes reports Object because of the single ref.
        /// </summary>
        public static ExTypeInfoData CreateTypeHint(TypeRef type, bool includesSubclasses = false)
        {
            return new ExTypeInfoData()
            {
                typeCodes = null,
                typeRefs = new List<TypeRef>(1) { type },
                flags = TypeInfoFlags.Initialized | TypeInfoFlags.IsTypeHint | 
                    AddFlag(includesSubclasses, TypeInfoFlags.IncludesSubclasses, TypeInfoFlags.IsTypeHint) // note the invariant: IsTypeHint is added already
            };
        }

        /// <summary>
        /// Converts from <see cref="ExTypeInfo"/> to <see cref="ExTypeInfoData"/>.
        /// </summary>
        public static ExTypeInfoData Create(ExTypeInfo typeInfo, TypeInfoContext ctx)
        {
            var retValue = new ExTypeInfoData() { typeCodes = typeInfo.TypeCodes };

            // Refs are fetched only when Object is among the codes. Otherwise typeRefs stays null.
            if (retValue.typeCodes.Contains(PhpTypeCode.Object))
            {
                retValue.typeRefs = typeInfo.GetTypes(ctx);
            }

            retValue.flags = AddFlag(typeInfo.IncludesSubclasses, TypeInfoFlags.IncludesSubclasses, TypeInfoFlags.None);
            retValue.flags = AddFlag(typeInfo.IsTypeHint, TypeInfoFlags.IsTypeHint, retValue.flags);
            retValue.flags |= TypeInfoFlags.Initialized;

            return retValue;
        }

        /// <summary>
        /// When only refs are stored, this reports Object so the rule that refs imply the Object
        /// code holds for readers. With neither refs nor codes stored, it returns an empty
        /// sequence, never null.
        /// </summary>
        public IEnumerable<PhpTypeCode> TypeCodes { get { return typeCodes ?? (typeRefs != null ? ObjectTypesCodeArray : Enumerable.Empty<PhpTypeCode>()); } }
        public IEnumerable<TypeRef> Types { get { return typeRefs ?? Enumerable.Empty<TypeRef>(); } }

        public bool IsUninitialized { get { return flags == TypeInfoFlags.None; } }
        public bool IsAnyType { get { return flags.HasFlag(TypeInfoFlags.IsAnyType); } }
        public bool IsTypeHint { get { return flags.HasFlag(TypeInfoFlags.IsTypeHint); } }
        public bool IncludesSubclasses { get { return flags.HasFlag(TypeInfoFlags.IncludesSubclasses); } }

        /// <summary>
        /// Creates a concrete representation of the type info from analysis data for given analysis context and
        /// tables as further source of type information.
        /// </summary>
        /// <returns>
        /// In case of <see cref="IsUninitialized"/> returns <see cref="ExTypeInfo.Undefined"/>.
        /// </returns>
        public ExTypeInfo GetTypeInfo(TypeInfoContext ctx, ITypeTables tables, bool transferToContext)
        {
            if (this.IsAnyType) return ExTypeInfo.AnyType;

            // returned value
            ExTypeInfo retValue = default(ExTypeInfo); // = Undefined

            if (typeRefs != null)
            {
                // The refs are registered in the context before AddType uses that context to
                // resolve them.
                if (transferToContext)
                {
                    // first transfer to context
                    ctx.AddTypes(typeRefs);
                }

                // and then add references to the given info
                bool anyTypeRef = false;
                foreach (var tref in this.Types)
                {
                    retValue = retValue.AddType(tref, ctx);
                    anyTypeRef = true;
                }

                // Object is added only when at least one ref was actually enumerated. A non-null
                // but empty ref collection contributes no Object code.
                if (anyTypeRef)
                {
                    // add object code if any type refrence is present (but no refrence may be Undefined)
                    retValue = retValue.AddTypeCode(PhpTypeCode.Object);
                }
            }

            // add type codes
            if (this.typeCodes != null)
            {
                foreach (var code in this.TypeCodes)
                {
                    retValue = retValue.AddTypeCode(code);
                }
            }

            // The type-hint and subclass flags are applied after all codes and refs are added, so
            // they act on the complete type. AddIncludesSubclassesFlag also receives the tables,
            // which it can use as a further source of type information.
            if (this.IsTypeHint) retValue = retValue.MakeTypeHint();

            if (this.IncludesSubclasses) retValue = retValue.AddIncludesSubclassesFlag(ctx, tables);

            return retValue;
        }

        /// <summary>
        /// Merges type information from given <see cref="ExTypeInfo"/>.
        /// </summary>
        public ExTypeInfoData Merge(ExTypeInfo typeInfo, TypeInfoContext ctx)
        {
            // AnyType absorbs everything. Its flags and collections are returned unchanged,
            // whatever the other side holds.
            if (typeInfo.IsAnyType || IsAnyType) return ExTypeInfoData.AnyType;

            // add other code
            HashSet<PhpTypeCode> mergedCodes = null;
            if (this.typeCodes != null)
            {
                mergedCodes = new HashSet<PhpTypeCode>(typeCodes);
                CollectionsUtils.AddRange(mergedCodes, typeInfo.TypeCodes);
            }
            else
            {
                mergedCodes = new HashSet<PhpTypeCode>(typeInfo.TypeCodes);
            }

            var includesObject = mergedCodes.Contains(PhpTypeCode.Object);

            HashSet<TypeRef> mergedTypes = null;
            // add types if there is not "object" type code recognized
            // otherwise ignore all type refs as "object" is the top of the typing domain
            if (!includesObject && typeRefs != null)
            {
                // union if this was defined
                mergedTypes = new HashSet<TypeRef>(this.typeRefs);
                CollectionsUtils.AddRange(mergedTypes, typeInfo.GetTypes(ctx));
            }
            else if (!includesObject)
            {
                // otherwise create non-empty collection from given typeInfo
                var typeRefs = typeInfo.GetTypes(ctx).ToArray();
                // An empty ref list leaves typeRefs null rather than empty. Otherwise TypeCodes
                // would report Object with no class behind it.
                if (typeRefs.Length > 0)
                {
                    mergedTypes = new HashSet<TypeRef>(typeRefs);
                }
            }

            var bitset = this.flags;
            // if there is an intersection with type hint => set as type hint
            bitset = AddFlag(typeInfo.IsTypeHint, TypeInfoFlags.IsTypeHint, bitset); // add type hint flag
            // The subclasses flag is copied only while type refs are still tracked. Once Object is
            // among the merged codes, all refs are dropped and the flag would no longer describe
            // anything.
            if (typeInfo.HasTypeCode(PhpTypeCode.Object) && !includesObject)
            {
                // add subclasses flag
                bitset = AddFlag(typeInfo.IncludesSubclasses, TypeInfoFlags.IncludesSubclasses, bitset);
            }

            // Initialized is set when either side was initialized. Merging two uninitialized
            // values keeps the result equal to None, so IsUninitialized stays true.
            if (!this.IsUninitialized || !typeInfo.IsUninitialized)
            {
                bitset |= TypeInfoFlags.Initialized;
            }

            return new ExTypeInfoData() { typeCodes = mergedCodes, typeRefs = mergedTypes, flags = bitset };
        }

        public ExTypeInfoData Merge(ExTypeInfoData other)
        {
            // This merge unions codes, refs and flags directly. Unlike the merge above, it does
            // not drop refs when Object is present.
            if (other.IsAnyType || this.IsAnyType) return ExTypeInfoData.AnyType;

            return new ExTypeInfoData()
            {
                typeCodes = Merge(this.typeCodes, other.typeCodes),
                typeRefs = Merge(this.typeRefs, other.typeRefs),
                flags = this.flags | other.flags
            };
        }

        private static TypeInfoFlags AddFlag(bool flag, TypeInfoFlags flagEnumValue, TypeInfoFlags bitset)
        {
            if (flag) return bitset | flagEnumValue;
            return bitset;
        }

        /// <summary>
        /// A null input means the side has no collection, and a null result is returned only when
        /// both inputs are null. When both are present, duplicates collapse in the HashSet. For
        /// example, {Int, String} merged with {String} gives {Int, String}.
        /// </summary>
        private static IEnumerable<T> Merge<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            if (first != null)
            {
                if (second == null)
                {
                    // Returning the instance itself rather than a copy relies on merged
                    // collections never being modified after they are built. A later merge always
                    // builds a new set instead of changing this one.
                    return first; // immutable without Unset support
                }
                else
                {
                    var merged = new HashSet<T>(first);
                    if (second != null)
                    {
                        foreach (var item in second)
                        {
                            merged.Add(item);
                        }
                    }
                    return merged;
                }
            }
            else
            {
                if (second != null) return second;
                return null;
            }
        }
    }

}
