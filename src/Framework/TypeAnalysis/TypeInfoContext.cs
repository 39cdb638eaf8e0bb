using PHP.ControlFlow.Framework.Tables;
using PHP.Core.AST;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.ControlFlow.Framework.TypeAnalysis
{
    /// <summary>
    /// Type informations about phptypes stored in this <see cref="TypeInfoContext"/> instance are
    /// valid only in the context of this type informations.
    /// </summary>
    [Serializable]
    public sealed class TypeInfoContext
    {

        /// <summary>
        /// Types.
        /// </summary>
        private List<TypeRef> types;

        /// <summary>
        /// Create a new instance of the <see cref="TypeInfoContext"/> class from an array of phptypes.
        /// </summary>
        public TypeInfoContext(IList<TypeRef> types)
        {
            // Copies the list, so later changes to the caller's list do not affect this context
            // and the reverse.
            this.types = new List<TypeRef>(types);
        }

        /// <summary>
        /// Create a new instance of the <see cref="TypeInfoContext"/> class from an enumeration of phptypes.
        /// </summary>
        public TypeInfoContext(IEnumerable<TypeRef> types)
        {
            this.types = new List<TypeRef>(types);
        }

        /// <summary>
        /// Create a new empty <see cref="TypeInfoContext"/> instance.
        /// </summary>
        public static TypeInfoContext GetEmptyTypeInfoContext()
        {
            return new TypeInfoContext(Enumerable.Empty<TypeRef>());
        }

        /// <summary>
        /// Gets enumeration of phptypes associated with this context.
        /// </summary>
        public IEnumerable<TypeRef> Types { get { return types; } }

        /// <summary>
        /// Gets the count of phptypes associated with this context.
        /// </summary>
        public int TypesCount { get { return types.Count; } }

        /// <summary>
        /// Gets a phptype that belongs to this context with the specified index.
        /// </summary>
        public TypeRef GetTypeRef(int index)
        {
            return types[index];
        }

        /// <summary>
        /// Gets index of the phptype that belongs to this context. If the phptype
        /// does not belong to this context, -1 is returned.
        /// </summary>
        public int GetTypeIndex(TypeRef type)
        {
            // Equality goes through TypeRef.Equals, so equal references from other contexts
            // resolve to the same index.
            return types.IndexOf(type);
        }

        /// <summary>
        /// Transfer phptypes from the other context to the this context.
        /// </summary>
        public void AddTypesFrom(TypeInfoContext other)
        {
            AddTypes(other.types);
        }

        /// <summary>
        /// Transfer phptypes to this context.
        /// </summary>
        public void AddTypes(IEnumerable<TypeRef> types)
        {
            // Only types not already present are appended, and existing ones keep their indices.
            // Indices handed out earlier stay valid.
            foreach (var phptype in types.Except(this.types))
                this.types.Add(phptype);
        }

        /// <summary>
        /// Get instance of the <see cref="ExTypeInfo"/> from the specified phptype.
        /// </summary>
        public ExTypeInfo GetTypeInfo(TypeRef typeRef)
        {
            return ExTypeInfo.GetTypeInfo(typeRef, this);
        }

        /// <summary>
        /// Gets an instance of the <see cref="ExTypeInfo"/> frmo the specified
        /// <see cref="PhpTypeCode"/>.
        /// </summary>
        public ExTypeInfo GetTypeInfo(PhpTypeCode typeCode)
        {
            return ExTypeInfo.GetTypeInfo(typeCode);
        }

        /// <summary>
        /// Gets phptypes of subclasses that may be subclasses of the specified phptype.
        /// </summary>
        public IEnumerable<int> GetMayBeSubclasses(TypeRef typeRef, ITypeTables typeTables)
        {
            return GetSubclasses(typeRef, typeTables, mayBe: true);
        }

        /// <summary>
        /// Gets phptypes of subclasses that will be surely subclasses of the specified phptype.
        /// </summary>
        public IEnumerable<int> GetMustBeSubclasses(TypeRef typeRef, ITypeTables typeTables)
        {
            return GetSubclasses(typeRef, typeTables, mayBe: false);
        }

        /// <summary>
        /// Gets sub-types i.e., other phptypes that are subclasses of the type.
        /// </summary>
        /// <param name="mayBe">If true, return all phptypes that may or may not be subclasses, otherwise
        /// return only phptypes that are surely subclasses.</param>
        private IEnumerable<int> GetSubclasses(TypeRef typeRef, ITypeTables typeTables, bool mayBe)
        {
            // Results are indices into this context, not types. The queried type itself is never
            // reported.
            for (int i = 0; i < types.Count; i++)
            {
                var type = types[i];
                if (!type.Equals(typeRef))
                {
                    bool? isSub = typeTables.IsSubType(typeRef.QualifiedName, type.QualifiedName);
                    // IsSubType returns null when subtyping is undecided. Such types count only
                    // for mayBe. A definite true counts in both modes.
                    if ((!isSub.HasValue && mayBe) || (isSub.HasValue && isSub.Value))
                        yield return i;
                }
            }
        }

        /// <summary>
        /// Reanalysis support.
        /// </summary>
        internal void RemoveLastTypes(int count)
        {
            // Only undoes the most recently appended types, which keeps earlier indices intact.
            // The count must not exceed TypesCount.
            types.RemoveRange(types.Count - count, count);
        }
    }
}
