// Replacement (stand-in) of the outside PHP.Core syntax-tree library: only what src/ calls.
using System;
using System.Collections.Generic;

namespace PHP.Core.Text
{
    /// <summary>
    /// A range of characters in a source file: start offset and length.
    /// <c>default(Span)</c> is "no position", used for nodes that have no source text.
    /// </summary>
    public struct Span : IEquatable<Span>
    {
        public Span(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
        public int End { get { return Start + Length; } }

        /// <summary>True when the two ranges share at least one character.</summary>
        public bool OverlapsWith(Span other)
        {
            return Start < other.End && other.Start < End;
        }

        public bool Equals(Span other) { return Start == other.Start && Length == other.Length; }
        public override bool Equals(object obj) { return obj is Span && Equals((Span)obj); }
        public override int GetHashCode() { return Start ^ (Length << 16); }
    }
}

namespace PHP.Core
{
    using PHP.Core.Text;

    /// <summary>
    /// One PHP source file: its text, its <c>use</c> aliases and the namespace of its global code.
    /// </summary>
    public class SourceUnit
    {
        private readonly string code;

        public SourceUnit(string code, Dictionary<string, QualifiedName> aliases = null, QualifiedName? currentNamespace = null)
        {
            this.code = code ?? string.Empty;
            Aliases = aliases ?? new Dictionary<string, QualifiedName>(StringComparer.OrdinalIgnoreCase);
            CurrentNamespace = currentNamespace;
        }

        /// <summary>Each <c>use</c> alias of the file mapped to the full name it stands for.</summary>
        public Dictionary<string, QualifiedName> Aliases { get; }

        /// <summary>The namespace of the file's global code; null if none.</summary>
        public QualifiedName? CurrentNamespace { get; }

        /// <summary>The source text that <paramref name="span"/> covers.</summary>
        public string GetSourceCode(Span span)
        {
            return code.Substring(span.Start, span.Length);
        }

        /// <summary>The 1-based line of the character at <paramref name="position"/>.</summary>
        public int GetLineFromPosition(int position)
        {
            int line = 1;
            for (int i = 0; i < position && i < code.Length; i++)
                if (code[i] == '\n')
                    line++;
            return line;
        }
    }

    [Flags]
    public enum PhpMemberAttributes
    {
        None = 0,
        Public = 1,
        Private = 2,
        Protected = 4,
        Static = 8,
        Abstract = 16,
        Final = 32,
        Interface = 64,
        Trait = 128
    }
}

namespace PHP.Core.Reflection
{
    /// <summary>Placeholder: src/ imports this namespace but uses none of its types.</summary>
    public static class ReflectionPlaceholder
    {
    }
}
