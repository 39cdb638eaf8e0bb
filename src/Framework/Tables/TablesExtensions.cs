/*
 * Resolves names against the program's type tables into type, constant and routine information and
 * stores the result on the AST node that asked. Type lookups go through GetType, which handles
 * self and static references; constant and routine lookups build on it and dispatch on the kind of
 * AST node. GetAllSuperTypes walks the inheritance hierarchy for IsSubType and returns a lone null
 * when any type on the way is unknown, which IsSubType turns into a null answer. Constant and
 * routine results are stored on the node only when they are known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Framework.Tables
{
    public static class TablesExtensions
    {
        /// <summary>
        /// This method determines, wether 'subType' is subType of the 'superType'. If subType is super type of self,
        /// returns true. If any relevant type info is not available, returns null.
        /// </summary>
        public static bool? IsSubType(this ITypeTables tables, QualifiedName superType, QualifiedName subType)
        {
            // A type counts as its own subtype, so equal names answer true without consulting the
            // tables.
            if (subType.Equals(superType))
                return true;
            else
            {
                // GetAllSuperTypes yields either the complete set of supertype names or a sequence
                // holding a single null, so a null element means the hierarchy could not be fully
                // resolved and the answer is unknown rather than false.
                foreach (var x in tables.GetAllSuperTypes(subType))
                {
                    if (x == null)
                        return null;
                    else if (x.Value.Equals(superType))
                        return true;
                }
                // Reached only when every supertype was known and none matched.
                return false;
            }
        }

        /// <summary>
        /// This method get all supertypes of the given type. Result could be uncomplete: in such cases, last element
        /// is default (null) value.
        /// </summary>
        public static IEnumerable<QualifiedName?> GetAllSuperTypes(this ITypeTables tables, QualifiedName subType)
        {
            // using hash set is important, because of cycles in superType hierarchy!
            HashSet<QualifiedName?> resultSupertypes = new HashSet<QualifiedName?>();
            // this stack contains type that still need to be processed
            Stack<QualifiedName> unprocessed = new Stack<QualifiedName>();
            // we add subType as first element.
            unprocessed.Push(subType);
            while (unprocessed.Count > 0)
            {
                // select type to be processed
                var type = unprocessed.Pop();
                // If this or any later type lacks type info, everything gathered so far is dropped
                // and only a single null is returned.
                var typeInfo = tables.GetType(type);
                // if type info is unavailable, result is uncomplete (we lack information about superType)
                if (typeInfo == null || typeInfo == UnknownTypeInfo.Instance)
                    return Enumerable.Repeat((QualifiedName?)null, 1);
                // add implemented interfaces - if not yet added
                if (typeInfo.ImplementedInterfaces != null)
                {
                    // A name is marked as seen when it is pushed, not when it is popped, so no
                    // type is queued twice, and that is what keeps a cycle from looping forever.
                    foreach (QualifiedName i in typeInfo.ImplementedInterfaces)
                    {
                        if (!resultSupertypes.Contains(i))
                        {
                            unprocessed.Push(i);
                            resultSupertypes.Add(i);
                        }
                    }
                }
                // add supertype - if exists and not yet added
                if (typeInfo.SuperType != null)
                {
                    // Unlike interfaces, a superclass that is already in the set is logged as a
                    // cycle in the hierarchy of the starting type and is not queued again.
                    QualifiedName super = typeInfo.SuperType.Value;
                    if (!resultSupertypes.Contains(super))
                    {
                        unprocessed.Push(super);
                        resultSupertypes.Add(super);
                    }
                    else
                        Logger.Warning("There is a cycle in inheritance hierarchy of {0}.", subType);
                }
            }
            // Returned as a HashSet, so each supertype appears once and their order is not
            // defined.
            return resultSupertypes;
        }

        /// <summary>
        /// The name is turned into a TypeRef and resolved with GetType below, so both null and
        /// UnknownTypeInfo count as absent.
        /// </summary>
        public static bool HasType(this ITypeTables tables, QualifiedName name, QualifiedName selfType)
        {
            var typeInfo = tables.GetType(NameUtils.GetTypeRef(name), selfType);
            return typeInfo != null && !ReferenceEquals(typeInfo, UnknownTypeInfo.Instance);
        }

        /// <summary>
        /// Only a DirectTypeRef is resolved: self maps to selfType, static leaves the result null,
        /// and any other name is looked up by ClassName; every other TypeRef kind gives
        /// UnknownTypeInfo. Callers must therefore treat both null and UnknownTypeInfo as failure.
        /// </summary>
        public static ITypeInfo GetType(this ITypeTables tables, TypeRef typeRef, QualifiedName selfType)
        {
            var directTypeRef = typeRef as DirectTypeRef;
            if (directTypeRef != null)
            {
                ITypeInfo typeInfo = null;
                QualifiedName name = typeRef.GenericQualifiedName.QualifiedName;
                if (name.IsSelfClassName)
                {
                    typeInfo = tables.GetType(selfType);
                }
                else if (!typeRef.GenericQualifiedName.QualifiedName.IsStaticClassName)
                {
                    typeInfo = tables.GetType(directTypeRef.ClassName);
                }
                if (typeInfo != null)
                {
                    // The resolved info is stored on the type reference, including UnknownTypeInfo
                    // if the tables return it; only null leaves the node untouched.
                    directTypeRef.SetITypeInfo(typeInfo);
                }
                return typeInfo;
            }
            return UnknownTypeInfo.Instance;
        }

        public static IConstantTypeInfo GetClassConstant(this ITypeTables tables, TablesContext tablesCtx, ClassConstUse constUse)
        {
            // Returns UnknownConstant when the type cannot be resolved, but passes through a null
            // from GetConstant, so callers may see either.
            ITypeInfo typeInfo = tables.GetType(constUse.TypeRef, tablesCtx.SelfType);
            if (typeInfo != null)
            {
                var constInfo = typeInfo.GetConstant(tablesCtx, constUse.Name);
                if (constInfo != null && constInfo != ConstantInfo.UnknownConstant)
                {
                    // Only a known constant is stored on the use node.
                    constUse.SetIConstantTypeInfo(constInfo);
                }
                return constInfo;
            }
            return ConstantInfo.UnknownConstant;
        }

        public static IConstantTypeInfo GetConstant(this ITypeTables tables, TablesContext tablesCtx, ConstantUse constUse)
        {
            ClassConstUse classConstUse = constUse as ClassConstUse;
            if (classConstUse != null)
            {
                return tables.GetClassConstant(tablesCtx, classConstUse);
            }
            else
            {
                // Anything that is not a ClassConstUse must be a GlobalConstUse; otherwise this
                // cast throws InvalidCastException.
                GlobalConstUse globConstUse = (GlobalConstUse)constUse;
                var constInfo = tables.GetGlobalConstant(tablesCtx, globConstUse.Name);
                if (constInfo != null && constInfo != ConstantInfo.UnknownConstant)
                {
                    constUse.SetIConstantTypeInfo(constInfo);
                }
                return constInfo;
            }
        }

        public static RoutineReference GetRoutineTypesInfo(this ITypeTables tables,
                                                           TablesContext tablesCtx,
                                                           FunctionCall funcCall,
                                                           RoutineContext ctx,
                                                           bool includeTypeHints = false)
        {
            // Thin adapter that takes the TypeInfoContext from the routine context.
            return tables.GetRoutineTypesInfo(tablesCtx, funcCall, ctx.TypeInfoContext, includeTypeHints);
        }

        public static RoutineReference GetRoutineTypesInfo(this ITypeTables tables,
                                                           TablesContext tablesCtx,
                                                           FunctionCall funcCall,
                                                           Framework.TypeAnalysis.TypeInfoContext typesCtx,
                                                           bool includeTypeHints = false)
        {
            // Dispatch on the call kind: direct calls honour includeTypeHints, direct static
            // method calls ignore it, and every other call kind gets an unknown reference.
            DirectFcnCall dirFcnCall = funcCall as DirectFcnCall;
            if (dirFcnCall != null)
            {
                return tables.GetRoutineTypesInfo(tablesCtx, dirFcnCall, typesCtx, includeTypeHints);
            }
            DirectStMtdCall stDirCall = funcCall as DirectStMtdCall;
            if (stDirCall != null)
            {
                return tables.GetRoutineTypesInfo(tablesCtx, stDirCall, typesCtx);
            }
            return new RoutineReference(UnknownRoutineTypesInfo.Instance);
        }

        public static RoutineReference GetRoutineTypesInfo(this ITypeTables tables,
                                                           TablesContext tablesCtx,
                                                           DirectStMtdCall stMethodCall,
                                                           TypeInfoContext typesCtx)
        {
            return GetRoutineTypesInfoImpl(tables, tablesCtx, stMethodCall, typesCtx);
        }

        public static RoutineReference GetRoutineTypesInfo(this ITypeTables tables,
                                                           TablesContext tablesCtx,
                                                           DirectFcnCall funcCall,
                                                           TypeInfoContext typesCtx,
                                                           bool includeTypeHints = false)
        {
            return GetRoutineTypesInfoImpl(tables, tablesCtx, funcCall, typesCtx, includeTypeHints);
        }

        /// <summary>
        /// This method returns type information about direct static method call (we assume, that such method is not
        /// inherited, but only defined in given class).
        /// </summary>
        private static RoutineReference GetRoutineTypesInfoImpl(ITypeTables tables,
                                                     TablesContext tablesCtx,
                                                     DirectStMtdCall stMethodCall,
                                                     TypeInfoContext typesCtx)
        {
            // selfType is filled in only when the enclosing routine is a method; it is what a
            // self:: call resolves to.
            QualifiedName selfType = default(QualifiedName);
            if (tablesCtx.RoutineDecl.IsMethod)
            {
                selfType = NameUtils.GetQualifiedName(tablesCtx.RoutineDecl.TypeDecl);
            }
            ITypeInfo typeInfo = tables.GetType(stMethodCall.TypeRef, selfType);
            // A null type gives an unknown reference; a static:: call ends here, because GetType
            // leaves it unresolved.
            if (typeInfo == null)
            {
                return new RoutineReference(UnknownRoutineTypesInfo.Instance, false);
            }
            var funcInfo = typeInfo.GetMethodTypesInfo(tablesCtx, stMethodCall.MethodName);
            if (funcInfo != null && funcInfo != UnknownRoutineTypesInfo.Instance)
            {
                // The node stores a reference whose IncludesOverrides is true when the method is
                // not sealed, so IsHint holds for overridable methods, while the returned
                // reference has IncludesOverrides false; a null funcInfo becomes
                // UnknownRoutineTypesInfo in the RoutineReference constructor.
                stMethodCall.SetIRoutineTypesInfo(new RoutineReference(funcInfo, !funcInfo.IsSealed));
            }
            return new RoutineReference(funcInfo, false);
        }

        /// <summary>
        /// This method returns routine types info for specified <see cref="DirectFcnCall"/>. Function call can either
        /// call global function, or class method (if there is member-of class).
        /// </summary>
        /// <param name="includeTypeHints">Include type hints? (methods that are inherited by different types)</param>
        private static RoutineReference GetRoutineTypesInfoImpl(ITypeTables tables,
                                                     TablesContext tablesCtx,
                                                     DirectFcnCall funcCall,
                                                     TypeInfoContext typesCtx,
                                                     bool includeTypeHints = false)
        {
            RoutineReference calleeReference;
            if (funcCall.IsMemberOf != null)
            {
                // For a method call, the inferred type of the receiver expression decides which
                // class to look in.
                ExTypeInfo memberOfTypeInfo = funcCall.IsMemberOf.GetTypeInfo();
                // any type -> we don't know callee
                if (memberOfTypeInfo.IsAnyType || (memberOfTypeInfo.IsAnyType && !includeTypeHints))
                    calleeReference = new RoutineReference(UnknownRoutineTypesInfo.Instance);
                // The receiver must narrow to exactly one type that is a DirectTypeRef; otherwise
                // the callee is unknown.
                TypeRef memberType = memberOfTypeInfo.GetExactlyOneType(typesCtx, includeTypeHints, true);
                // we assume only direct type ref
                if (memberType == null || !(memberType is DirectTypeRef))
                {
                    return new RoutineReference(UnknownRoutineTypesInfo.Instance);
                }
                var typeInfo = tables.GetType(memberType.GenericQualifiedName.QualifiedName);
                if (typeInfo == null)
                    return new RoutineReference(UnknownRoutineTypesInfo.Instance);
                // The method is looked up by its short name, and IncludesOverrides copies
                // IncludesSubclasses from the receiver, so a receiver that may be a subclass
                // produces a hint rather than a known routine.
                calleeReference = new RoutineReference(typeInfo.GetMethodTypesInfo(tablesCtx, funcCall.QualifiedName.Name), memberOfTypeInfo.IncludesSubclasses);
            }
            else
            {
                // Global functions are looked up by qualified name together with the number of
                // arguments at the call site; for example, f($a, $b) passes 2.
                calleeReference = new RoutineReference(tables.GetFunctionTypesInfo(tablesCtx, funcCall.QualifiedName, funcCall.CallSignature.Parameters.Length));
            }
            // Only a resolved callee is stored on the call node; unknown references are still
            // returned.
            if (calleeReference.RoutineTypesInfo != null && calleeReference.RoutineTypesInfo != UnknownRoutineTypesInfo.Instance)
            {
                funcCall.SetIRoutineTypesInfo(calleeReference);
            }
            return calleeReference;
        }
    }
}
