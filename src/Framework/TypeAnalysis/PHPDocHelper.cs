/*
 * Turns PHPDoc type names from tags into the analysis's extended type info. Each name is tried in
 * turn as a built-in type keyword, an array suffix, an ignored name, self, and finally a class
 * name, which is resolved through the aliases and namespace in a PHPDocContext and checked with
 * its existence callback. Built-in codes and class references are gathered into sets, a Null code
 * is added when the context says one of the codes can implicitly be null, and the result is built
 * from both sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Framework.TypeAnalysis
{
    /// <summary>
    /// Carries the settings for one resolution. Every parameter is optional: a missing alias table
    /// becomes an empty one, while a missing existence callback or implicit-null list turns that
    /// step off.
    /// </summary>
    public sealed class PHPDocContext
    {
        public PHPDocContext(
            Dictionary<string, QualifiedName> aliases = null,
            QualifiedName? currentNamespace = null,
            IEnumerable<PhpTypeCode> implicitNullTypes = null,
            Func<QualifiedName, bool> exists = null,
            QualifiedName? currentType = null,
            bool createTypeHints = false,
            bool includesSubclasses = false)
        {
            CurrentType = currentType;
            Aliases = aliases ?? new Dictionary<string, QualifiedName>();
            CurrentNamespace = currentNamespace;
            ImplicitNullTypes = implicitNullTypes;
            TypeExists = exists;
            CreateTypeHints = createTypeHints;
            AddIncludesSubclasses = includesSubclasses;
        }

        /// <summary>
        /// The type that self stands for; when it is null, self is resolved like any other class
        /// name.
        /// </summary>
        public QualifiedName? CurrentType { get; private set; }

        public Dictionary<string, QualifiedName> Aliases { get; private set; }

        /// <summary>
        /// The current namespace.
        /// </summary>
        public QualifiedName? CurrentNamespace { get; private set; }

        /// <summary>
        /// Returns the types that represent NULL value according to analysis context
        /// (eg. instance given without checks will mean object or null).
        /// </summary>
        public IEnumerable<PhpTypeCode> ImplicitNullTypes { get; private set; }

        public Func<QualifiedName, bool> TypeExists { get; private set; }

        public bool CreateTypeHints { get; private set; }

        public bool AddIncludesSubclasses { get; private set; }
    }

    public static class PHPDocHelper
    {
        /// <summary>
        /// Keys are matched ignoring case. Both true and false map to the full boolean pair, and
        /// object lists UnknownObject first, which is the code GetExTypeInfoData checks to stop
        /// collecting class references.
        /// </summary>
        private static Dictionary<string, PhpTypeCode[]> typeCodeMap = new Dictionary<string, PhpTypeCode[]>(StringComparer.OrdinalIgnoreCase)
        {
            {"int",     new [] { PhpTypeCode.Integer } },
            {"integer", new [] { PhpTypeCode.Integer } },
            {"long",    new [] { PhpTypeCode.LongInt } },
            {"string",  new [] { PhpTypeCode.String } },
            {"bool",    new [] { PhpTypeCode.True, PhpTypeCode.False } },
            {"boolean", new [] { PhpTypeCode.True, PhpTypeCode.False } },
            {"false",   new [] { PhpTypeCode.True, PhpTypeCode.False } },
            {"true",    new [] { PhpTypeCode.True, PhpTypeCode.False } },
            {"float",   new [] { PhpTypeCode.Double } },
            {"double",  new [] { PhpTypeCode.Double } },
            {"array",   new [] { PhpTypeCode.PhpArray } },
            {"null",    new [] { PhpTypeCode.Null } },
            {"callable",new [] { PhpTypeCode.PhpCallable } },
            {"object",  new [] { PhpTypeCode.UnknownObject, PhpTypeCode.Object } },
            {"\\Closure", new [] { PhpTypeCode.PhpCallable } },
        };

        private const string SelfName = "self";


        public static ExTypeInfoData GetExTypeInfoData(this PHPDocBlock.TypeVarDescTag tag, PHPDocContext ctx)
        {
            return GetExTypeInfoData(tag.TypeNamesArray, ctx);
        }

        public static PHPDocBlock.ParamTag GetParamTag(this PHPDocBlock phpdoc, FormalParam param)
        {
            // Matches the tag's variable name, with a leading $, exactly and case-sensitively;
            // returns null when no parameter tag matches.
            return phpdoc.Params.FirstOrDefault(x => string.Equals(x.VariableName, "$" + param.Name, StringComparison.Ordinal));
        }

        /// <summary>
        /// Example: int, Foo[] and null give the codes Integer, PhpArray and Null with no class
        /// types. A void, mixed or unknown name anywhere makes the whole result AnyType, and so
        /// does a null or empty list.
        /// </summary>
        public static ExTypeInfoData GetExTypeInfoData(string[] typeNames, PHPDocContext ctx)
        {
            if (typeNames == null || typeNames.Length == 0)
                return ExTypeInfoData.AnyType;

            HashSet<TypeRef> types = null;
            HashSet<PhpTypeCode> codes = new HashSet<PhpTypeCode>();
            bool ignoreTypes = false;

            foreach (var typeName in typeNames)
            {
                PhpTypeCode[] mappedCodes;
                if (typeCodeMap.TryGetValue(typeName, out mappedCodes))
                {
                    codes.AddRange(mappedCodes);
                    // Once object is seen, later class names are skipped and any collected earlier
                    // are dropped before the result is built.
                    if (mappedCodes.Length > 0 && mappedCodes[0] == PhpTypeCode.UnknownObject)
                        ignoreTypes = true;
                }
                else if (typeName.EndsWith("[]", StringComparison.Ordinal))
                {
                    codes.Add(PhpTypeCode.PhpArray);
                }
                else if (ignoredTypeNames.Contains(typeName))
                {
                    return ExTypeInfoData.AnyType;
                }
                else if (StringUtils.EqualsOrdinalIgnoreCase(typeName, SelfName) && ctx.CurrentType != null)
                {
                    if (types == null)
                        types = new HashSet<TypeRef>();
                    
                    types.Add(new DirectTypeRef(default(Span), ctx.CurrentType.Value, TypeRef.EmptyList));
                    codes.Add(PhpTypeCode.Object);
                }
                else if (!ignoreTypes)
                {
                    if (types == null)
                        types = new HashSet<TypeRef>();

                    // Passing no namespace keeps a relative name relative, so the alias lookup
                    // below can still match it; a name with a leading backslash comes back fully
                    // qualified.
                    var qname = typeName.GetQName(null);
                    // A relative name goes through the aliases, else into the current namespace,
                    // then the existence check, so "Foo" in namespace A becomes A\Foo unless Foo
                    // is a use alias.
                    qname = QualifiedName.TranslateAlias(qname, ctx.Aliases, ctx.CurrentNamespace);
                    // If the translated name is not known to exist, GuessQName tries it under the
                    // current namespace and keeps the original when that fails too.
                    qname = qname.GuessQName(ctx.CurrentNamespace, ctx.TypeExists);
                    types.Add(new DirectTypeRef(default(Span), qname, TypeRef.EmptyList));
                    codes.Add(PhpTypeCode.Object);
                }
            }

            if (codes.Count == 0 && types.Count == 0)
                return ExTypeInfoData.AnyType;

            // Example: with Object among the implicit-null types, a lone class name yields Object
            // plus Null.
            if (!codes.Contains(PhpTypeCode.Null) && ctx.ImplicitNullTypes != null && codes.ContainsAny(ctx.ImplicitNullTypes))
                codes.Add(PhpTypeCode.Null);

            types = ignoreTypes ? null : types;

            return ExTypeInfoData.Create(codes, types, ctx.CreateTypeHints, ctx.AddIncludesSubclasses);
        }

        /// <summary>
        /// Names that say nothing about the type; they are matched ignoring case.
        /// </summary>
        static HashSet<string> ignoredTypeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "void", "mixed", "unknown",
        };
    }
}
