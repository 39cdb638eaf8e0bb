// Replacement (stand-in) of the outside PHP.Core syntax-tree library: only what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.Core
{
    /// <summary>
    /// Name of a function, class, namespace or constant. PHP compares these case-insensitively;
    /// <see cref="Value"/> keeps the spelling from the source.
    /// </summary>
    public struct Name : IEquatable<Name>
    {
        public static readonly Name[] EmptyNames = new Name[0];

        public Name(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public bool Equals(Name other) { return Equals(other.Value); }
        public bool Equals(string other) { return string.Equals(Value, other, StringComparison.OrdinalIgnoreCase); }
        public override bool Equals(object obj) { return obj is Name && Equals((Name)obj); }
        public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? string.Empty); }
        public override string ToString() { return Value; }
    }

    /// <summary>
    /// Name of a variable, without the leading <c>$</c>. Compared case-sensitively, as in PHP.
    /// </summary>
    public struct VariableName : IEquatable<VariableName>
    {
        private static readonly HashSet<string> AutoGlobals = new HashSet<string>
        {
            "GLOBALS", "_SERVER", "_GET", "_POST", "_FILES", "_COOKIE", "_SESSION", "_REQUEST", "_ENV"
        };

        public VariableName(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public bool IsThisVariableName { get { return Value == "this"; } }

        /// <summary>True for the superglobals ($GLOBALS, $_GET, $_POST, $_SERVER, ...).</summary>
        public bool IsAutoGlobal { get { return Value != null && AutoGlobals.Contains(Value); } }

        public bool Equals(VariableName other) { return string.Equals(Value, other.Value, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return obj is VariableName && Equals((VariableName)obj); }
        public override int GetHashCode() { return (Value ?? string.Empty).GetHashCode(); }
        public override string ToString() { return Value; }
    }

    /// <summary>
    /// A name with its namespace parts, e.g. <c>A\B\C</c> (namespaces A, B; name C). Equality
    /// ignores case and the fully-qualified flag. <c>default(QualifiedName)</c> is the empty name.
    /// </summary>
    public struct QualifiedName : IEquatable<QualifiedName>
    {
        private readonly Name name;
        private readonly Name[] namespaces;
        private readonly bool isFullyQualifiedName;

        public QualifiedName(Name name)
            : this(name, Name.EmptyNames, false)
        {
        }

        public QualifiedName(Name name, Name[] namespaces)
            : this(name, namespaces, false)
        {
        }

        public QualifiedName(Name name, Name[] namespaces, bool fullyQualified)
        {
            this.name = name;
            this.namespaces = namespaces ?? Name.EmptyNames;
            this.isFullyQualifiedName = fullyQualified;
        }

        /// <summary>The name <paramref name="name"/> inside the namespace <paramref name="namespaceName"/>.</summary>
        public QualifiedName(Name name, QualifiedName namespaceName)
            : this(name, namespaceName.AllParts().ToArray(), true)
        {
        }

        /// <summary>
        /// Builds a name from its parts; with <paramref name="hasBaseName"/> the last part is the
        /// base name, otherwise all parts are namespaces and the base name is empty.
        /// </summary>
        public QualifiedName(IList<string> parts, bool hasBaseName, bool fullyQualified)
        {
            int count = hasBaseName ? parts.Count - 1 : parts.Count;
            this.name = new Name(hasBaseName ? parts[parts.Count - 1] : string.Empty);
            this.namespaces = parts.Take(count).Select(p => new Name(p)).ToArray();
            this.isFullyQualifiedName = fullyQualified;
        }

        public Name Name { get { return name; } }
        public Name[] Namespaces { get { return namespaces ?? Name.EmptyNames; } }

        /// <summary>Namespace parts and the base name, skipping an empty base name (a namespace's own name).</summary>
        private IEnumerable<Name> AllParts()
        {
            return Namespaces.Concat(new[] { name }).Where(n => !string.IsNullOrEmpty(n.Value));
        }

        public bool IsSelfClassName { get { return Namespaces.Length == 0 && name.Equals("self"); } }
        public bool IsStaticClassName { get { return Namespaces.Length == 0 && name.Equals("static"); } }

        /// <summary>
        /// Resolves a name as PHP does: a fully qualified name stays; otherwise a leading part that
        /// is a <c>use</c> alias is replaced by the aliased name, and a name without alias is put
        /// inside <paramref name="currentNamespace"/> (self and static stay as they are).
        /// </summary>
        public static QualifiedName TranslateAlias(QualifiedName qname, Dictionary<string, QualifiedName> aliases, QualifiedName? currentNamespace)
        {
            if (qname.isFullyQualifiedName || qname.IsSelfClassName || qname.IsStaticClassName)
                return qname;

            string first = qname.Namespaces.Length > 0 ? qname.Namespaces[0].Value : qname.name.Value;
            if (aliases != null)
            {
                foreach (var alias in aliases)
                {
                    if (!string.Equals(alias.Key, first, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (qname.Namespaces.Length == 0)
                        return new QualifiedName(alias.Value.Name, alias.Value.Namespaces, true);
                    // Alias\Rest\Name -> Target\Rest\Name
                    var parts = alias.Value.Namespaces.Concat(new[] { alias.Value.Name }).Concat(qname.Namespaces.Skip(1));
                    return new QualifiedName(qname.name, parts.ToArray(), true);
                }
            }

            if (currentNamespace.HasValue)
                return new QualifiedName(qname.name, currentNamespace.Value.AllParts().Concat(qname.Namespaces).ToArray(), true);

            return qname;
        }

        public QualifiedName TranslateAlias(Dictionary<string, QualifiedName> aliases, QualifiedName? currentNamespace)
        {
            return TranslateAlias(this, aliases, currentNamespace);
        }

        public bool Equals(QualifiedName other)
        {
            if (!name.Equals(other.name) || Namespaces.Length != other.Namespaces.Length)
                return false;
            for (int i = 0; i < Namespaces.Length; i++)
                if (!Namespaces[i].Equals(other.Namespaces[i]))
                    return false;
            return true;
        }

        public override bool Equals(object obj) { return obj is QualifiedName && Equals((QualifiedName)obj); }

        public override int GetHashCode()
        {
            int hash = name.GetHashCode();
            foreach (var ns in Namespaces)
                hash = hash * 31 + ns.GetHashCode();
            return hash;
        }

        /// <summary>The parts joined by backslashes, without a leading backslash.</summary>
        public override string ToString()
        {
            return string.Join("\\", AllParts().Select(n => n.Value));
        }
    }

    /// <summary>A class name with (optional) generic arguments.</summary>
    public struct GenericQualifiedName : IEquatable<GenericQualifiedName>
    {
        public GenericQualifiedName(QualifiedName qualifiedName)
        {
            QualifiedName = qualifiedName;
        }

        public QualifiedName QualifiedName { get; }

        public bool Equals(GenericQualifiedName other) { return QualifiedName.Equals(other.QualifiedName); }
        public override bool Equals(object obj) { return obj is GenericQualifiedName && Equals((GenericQualifiedName)obj); }
        public override int GetHashCode() { return QualifiedName.GetHashCode(); }
        public override string ToString() { return QualifiedName.ToString(); }
    }

    /// <summary>Full path of a source file.</summary>
    public struct FullPath : IEquatable<FullPath>
    {
        private readonly string path;

        public FullPath(string path)
        {
            this.path = path;
        }

        public bool Equals(FullPath other) { return string.Equals(path, other.path, StringComparison.Ordinal); }
        public override bool Equals(object obj) { return obj is FullPath && Equals((FullPath)obj); }
        public override int GetHashCode() { return (path ?? string.Empty).GetHashCode(); }
        public override string ToString() { return path; }
    }
}
