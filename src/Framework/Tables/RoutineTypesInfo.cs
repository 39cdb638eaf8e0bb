using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Framework.Tables
{

    /// <summary>
    /// Stores and provides types-related informations about routine as return type,
    /// types of the parameters etc.
    /// </summary>
    [Serializable]
    public sealed class RoutineTypesInfo : IRoutineTypesInfo
    {

        /// <summary>
        /// Cached Signature EmptySignature.
        /// </summary>
        static readonly Signature EmptySignature = new Signature(true, new List<FormalParam>());

        /// <summary>
        /// Uknown routine with no side effects.
        /// </summary>
        public static readonly RoutineTypesInfo NoSideEffectsUknownRoutineTypesInfo = new RoutineTypesInfo(
                new TypeInfoContext(new List<TypeRef>()),
                RoutineDecl.NoSideEffectsUnknownRoutineDecl,
                ExTypeInfo.AnyType,
                new ExTypeInfo[0],
                ExTypeInfo.AnyType);

        /// <summary>
        /// Types informations about parameters in the same order as 
        /// in the <see cref="Signature"/> <see cref="Parameter"/>s.
        /// </summary>
        ExTypeInfo[] paramsTypeInfos = null;

        /// <summary>
        /// Cached mandatory parameters count.
        /// </summary>
        byte mandatoryParamsCount = byte.MaxValue;

        /// <summary>
        /// Create an new instance of <see cref="RoutineTypesInfo"/>.
        /// </summary>
        internal RoutineTypesInfo(
            TypeInfoContext typeInfoContext,
            RoutineDecl routineDecl,
            ExTypeInfo returnTypeHint,
            ExTypeInfo[] paramsTypeInfos,
            ExTypeInfo thisVariableType)
        {
            // Every type info of this instance is expressed against this context; readers convert
            // from it with ToDifferentContext before handing a type to a caller's context.
            this.TypeInfoContext = typeInfoContext;
            this.paramsTypeInfos = paramsTypeInfos;
            this.ThisVariableType = thisVariableType;
            this.ReturnTypeHint = returnTypeHint;
            this.RoutineDecl = routineDecl;
        }

        /// <summary>
        /// Builds one shared context holding every type named by the hints, so that the return,
        /// parameter and $this infos all index into the same context. A null hint becomes AnyType,
        /// but for the return, which stays uninitialized so that the inferred return type is used.
        /// </summary>
        public static RoutineTypesInfo Create(
            RoutineDecl routineDecl,
            ITypeTables tables,
            ExTypeInfoData returnTypeHint = null,
            ExTypeInfoData[] parameterTypeInfos = null,
            ExTypeInfoData thisVariableType = null)
        {
            // A set, so a type named by several hints appears in the context only once.
            var types = new HashSet<TypeRef>();
            if (returnTypeHint != null)
                types.AddRange(returnTypeHint.Types);
            if (thisVariableType != null)
                types.AddRange(thisVariableType.Types);
            if (parameterTypeInfos != null)
                foreach (var tinfo in parameterTypeInfos)
                    types.AddRange(tinfo.Types);
            // With no named types, a fresh empty context is used instead of one built from an
            // empty set.
            var ctx = TypeInfoContext.GetEmptyTypeInfoContext();
            if (types.Count > 0)
                ctx = new TypeInfoContext(types);

            // Stays null when no parameter hints are given; GetParamTypeInfo then answers AnyType
            // for every index.
            ExTypeInfo[] paramTinfos = null;
            if (parameterTypeInfos != null)
                paramTinfos = parameterTypeInfos.Select(x => GetExTypeInfo(x, ctx, tables)).ToArray();

            return new RoutineTypesInfo(
                ctx,
                routineDecl,
                returnTypeHint != null ? GetExTypeInfo(returnTypeHint, ctx, tables) : default(ExTypeInfo),
                paramTinfos,
                GetExTypeInfo(thisVariableType, ctx, tables));
        }

        public static RoutineTypesInfo Create(
            ITypeTables tables,
            ExTypeInfoData returnTypeHint = null,
            ExTypeInfoData[] parameterTypeInfos = null,
            ExTypeInfoData thisVariableType = null)
        {
            // The declaration is built from two nulls, so it stands for no particular routine.
            return Create(new RoutineDecl(null, null), tables, returnTypeHint, parameterTypeInfos, thisVariableType);
        }

        public static RoutineTypesInfo Create(
            RoutineDecl routineDecl,
            ExTypeInfo returnTypeHint = default(ExTypeInfo),
            ExTypeInfo[] parameterTypeInfos = null,
            ExTypeInfo thisVariableType = default(ExTypeInfo),
            TypeInfoContext typeInfoContext = null)
        {
            // An uninitialized ExTypeInfo (the default struct value) means "no information". For
            // $this it is replaced with AnyType; a missing return hint stays uninitialized, so
            // that the inferred return type is used.
            if (thisVariableType.IsUninitialized) thisVariableType = ExTypeInfo.AnyType;
            if (typeInfoContext == null) typeInfoContext = TypeInfoContext.GetEmptyTypeInfoContext();

            return new RoutineTypesInfo(typeInfoContext, routineDecl, returnTypeHint, parameterTypeInfos, thisVariableType);
        }

        public static RoutineTypesInfo Create(
            ExTypeInfo returnTypeHint = default(ExTypeInfo),
            ExTypeInfo[] parameterTypeInfos = null,
            ExTypeInfo thisVariableType = default(ExTypeInfo),
            TypeInfoContext typeInfoContext = null)
        {
            // The default RoutineDecl is passed as the routine, so Signature depends on how that
            // default reports IsGlobalCode and IsValid.
            return Create(default(RoutineDecl), returnTypeHint, parameterTypeInfos, thisVariableType, typeInfoContext);
        }

        public RoutineDecl RoutineDecl { get; private set; }

        /// <summary>
        /// Gets signature of the routine.
        /// </summary>
        public Signature Signature
        {
            get
            {
                // Global code and invalid declarations have no real signature; the shared
                // EmptySignature, with no formal parameters, is used so parameter queries still
                // work.
                return this.RoutineDecl.IsGlobalCode || !this.RoutineDecl.IsValid ? EmptySignature : this.RoutineDecl.Signature;
            }
        }

        public TypeInfoContext TypeInfoContext { get; private set; }

        /// <summary>
        /// Get Return type hint, a type that has been included in the code
        /// as a type hint.
        /// </summary>
        public ExTypeInfo ReturnTypeHint { get; private set; }

        /// <summary>
        /// Gets IsSealed value indicating if this instance of the routine cannot
        /// be overriden.
        /// </summary>
        public bool IsSealed
        {
            get
            {
                // Anything that is not a method cannot be overridden. A method is sealed when it
                // or its declaring type is marked final.
                return
                    !this.RoutineDecl.IsMethod ||
                    this.RoutineDecl.MethodDecl.Modifiers.HasFlag(PhpMemberAttributes.Final) ||
                    this.RoutineDecl.TypeDecl.MemberAttributes.HasFlag(PhpMemberAttributes.Final);
            }
        }

        /// <summary>
        /// Gets inferred return type of the routine.
        /// </summary>
        public ExTypeInfo InferredReturnType { get; set; }

        /// <summary>
        /// Gets <see cref="ExTypeInfo"/> of the <c>$this</c> variable in
        /// the context of this routine.
        /// </summary>
        public ExTypeInfo ThisVariableType { get; private set; }

        /// <summary>
        /// Gets whether the return value of the routine can be returned by reference
        /// i.e., whether the routine is declared to return its output by reference.
        /// </summary>
        public bool CanReturnReference
        {
            get
            {
                return this.Signature.AliasReturn;
            }
        }

        /// <summary>
        /// Gets whether the return value of the routine must be returned by reference.
        /// </summary>
        public bool MustReturnReference
        {
            get
            {
                return this.Signature.AliasReturn;
            }
        }

        /// <summary>
        /// Gets the count of the mandatory parameters.
        /// </summary>
        public int MandatoryParametersCount
        {
            get
            {
                // byte.MaxValue marks "not yet computed". The count is computed lazily once and
                // then cached. A routine with 255 or more leading mandatory parameters would be
                // recounted on every call.
                if (this.mandatoryParamsCount == byte.MaxValue)
                {
                    this.mandatoryParamsCount = 0;
                    foreach (FormalParam param in this.Signature.FormalParams)
                    {
                        // Counting stops at the first parameter with a default value. Later
                        // parameters count as optional even if they have no default. For example,
                        // ($a, $b = 1, $c) gives 1.
                        if (param.InitValue != null)
                            break;
                        this.mandatoryParamsCount++;
                    }
                }

                return mandatoryParamsCount;
            }
        }

        ExTypeInfo IRoutineTypesInfo.GetReturnType(TypeInfoContext ctx)
        {
            // The declared hint wins over the inferred type. With neither known, the result is
            // AnyType.
            return !ReturnTypeHint.IsUninitialized
                ? ReturnTypeHint.ToDifferentContext(this.TypeInfoContext, ctx)
                : !InferredReturnType.IsUninitialized
                    ? InferredReturnType.ToDifferentContext(this.TypeInfoContext, ctx)
                    : ExTypeInfo.AnyType;
        }

        /// <summary>
        /// Gets whether the parameter i.e., the parameter with the specified
        /// index is declared to be passed by reference.
        /// </summary>
        public bool IsParamPassedByRef(int index)
        {
            // Extra arguments beyond the declared parameters are treated as passed by value.
            if (index >= Signature.FormalParams.Length) return false;
            return Signature.FormalParams[index].PassedByRef;
        }

        /// <summary>
        /// Gets whether the parameter i.e., the parameter with the specified
        /// index can be passed by reference i.e., whether the parameter is not
        /// declared to be passed by value.
        /// </summary>
        public bool CanParamBePassedByRef(int index)
        {
            // Unlike IsParamPassedByRef, extra arguments beyond the signature answer true, since
            // nothing declares them as by value.
            if (index >= Signature.FormalParams.Length) return true;
            return Signature.FormalParams[index].PassedByRef;
        }

        /// <summary>
        /// Gets <see cref="ExTypeInfo"/> of the parameter in the context of 
        /// calling routine with actual and formal parameters.
        /// </summary>
        public ExTypeInfo GetParamTypeInfo(int index, TypeInfoContext ctx)
        {
            // Indices past the known parameter infos, or no infos at all, give AnyType rather than
            // throwing.
            return (paramsTypeInfos == null || index >= paramsTypeInfos.Length)
                ? ExTypeInfo.AnyType
                : paramsTypeInfos[index].ToDifferentContext(this.TypeInfoContext, ctx);
        }

        private static ExTypeInfo GetExTypeInfo(ExTypeInfoData data, TypeInfoContext context, ITypeTables tables) 
        {
            return data != null ? data.GetTypeInfo(context, tables, false) : ExTypeInfo.AnyType;
        }
    }
}
