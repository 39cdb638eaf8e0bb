/*
 * Extension helpers that build qualified names and type references from strings and declarations.
 * GetQName splits a backslash-separated string and prefixes the current namespace when one is
 * given. GetQualifiedName and the GetTypeRef overloads wrap declarations and names into
 * QualifiedName and DirectTypeRef values with an empty span. GuessQName uses an existence callback
 * to try placing a name that does not exist into the current namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Framework.Utils
{
    public static class NameUtils
    {
        static readonly Name[] EmptyNames = new Name[0];

        /// <summary>
        /// Example: \A\B gives the fully qualified A\B; B\C in namespace N gives N\B\C; with no
        /// namespace, B\C stays relative. An empty string skips the leading-backslash check.
        /// </summary>
        public static QualifiedName GetQName(this string value, QualifiedName? currentNamespace)
        {
            if (value.Length > 0 && value[0] == '\\')
            {
                value = value.Substring(1);
                return new QualifiedName(value.Split('\\'), true, true);
            }
            if (currentNamespace != null)
            {
                var qNames = value.Split('\\');
                var newQNames = new List<string>(currentNamespace.Value.Namespaces.Length + qNames.Length);

                foreach (var name in currentNamespace.Value.Namespaces)
                    newQNames.Add(name.Value);
                foreach (var name in qNames)
                    newQNames.Add(name);

                return new QualifiedName(newQNames, true, true);
            }

            // Without a namespace a relative name stays relative, so use aliases can still apply.
            return new QualifiedName(value.Split('\\'), true, false);
        }

        public static QualifiedName? GetName(this NamespaceDecl ns)
        {
            if (ns == null)
                return null;

            return ns.QualifiedName;
        }

        public static QualifiedName GetQualifiedName(this TypeDecl type)
        {
            return GetQualifiedName(type.Name, type.Namespace);
        }

        public static QualifiedName GetQualifiedName(this Name name, NamespaceDecl namespaceDecl)
        {
            // With no namespace declaration the name is built with an empty namespace list.
            if (namespaceDecl == null)
                return new QualifiedName(name, EmptyNames, true);
            return new QualifiedName(name, namespaceDecl.QualifiedName);
        }

        public static TypeRef GetTypeRef(this TypeDecl type)
        {
            return new DirectTypeRef(default(Span), GetQualifiedName(type.Name, type.Namespace), TypeRef.EmptyList);
        }

        public static TypeRef GetTypeRef(this GenericQualifiedName name)
        {
            return new DirectTypeRef(default(Span), name.QualifiedName, TypeRef.EmptyList);
        }

        public static TypeRef GetTypeRef(this QualifiedName name)
        {
            return new DirectTypeRef(default(Span), name, TypeRef.EmptyList);
        }

        /// <summary>
        /// Example: with current namespace A\B and a missing B\C\Foo, the shared part B is matched
        /// and the candidate is A\B\C\Foo. That candidate is returned only if exists accepts it;
        /// otherwise the input name comes back unchanged, as it does with no callback or no
        /// namespace.
        /// </summary>
        public static QualifiedName GuessQName(this QualifiedName qName, QualifiedName? currentNamespace, Func<QualifiedName, bool> exists)
        {
            if (exists == null)
                return qName;
            if (exists(qName))
                return qName;
            if (currentNamespace == null)
                return qName;

            var currentNamespaces = currentNamespace.Value.Namespaces;
            var qNamespaces = qName.Namespaces;

            // Find the common prefix
            int i = 0;
            int j = 0;

            // When the name already begins with the whole current namespace, that prefix is
            // skipped so it is not added twice; for example, current A and name A\B\Foo give the
            // candidate A\B\Foo.
            if ((qNamespaces.Length > currentNamespaces.Length))
            {
                bool qContainsCurrent = true;
                for (int x = 0; x < currentNamespaces.Length; x++)
                {
                    if (!currentNamespaces[x].Equals(qNamespaces[x]))
                    {
                        qContainsCurrent = false;
                        break;
                    }
                }

                if (qContainsCurrent)
                    j = currentNamespaces.Length;
            }
            // Moves i to the first current-namespace part equal to the name's first remaining
            // part, and the next loop walks the run of matching parts. With no match at all, the
            // whole name is appended, so current A and X\Foo give A\X\Foo.
            while (i < currentNamespaces.Length && j < qNamespaces.Length)
            {
                if (currentNamespaces[i].Equals(qNamespaces[j]))
                    break;
                else
                    ++i;
            }

            while (i < currentNamespaces.Length && j < qNamespaces.Length && currentNamespaces[i].Equals(qNamespaces[j]))
            {
                ++i;
                ++j;
            }

            // The candidate is the full current namespace followed by the name's parts from j on.
            var newNamespace = new List<Name>(qNamespaces.Length + currentNamespaces.Length);
            newNamespace.AddRange(currentNamespaces);
            for (int x = j; x < qNamespaces.Length; ++x)
                newNamespace.Add(qNamespaces[x]);

            var newName = new QualifiedName(qName.Name, newNamespace.ToArray());
            if (exists(newName))
                return newName;

            return qName;
        }
    }
}
