// Replacement (stand-in) of the outside PHP.Core syntax-tree library: only what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.Core.AST
{
    /// <summary>
    /// A doc comment (<c>/** ... */</c>) read into its <c>@param</c>, <c>@return</c> and <c>@var</c>
    /// tags. Each tag takes the rest of its line.
    /// </summary>
    public sealed class PHPDocBlock
    {
        /// <summary>A tag of the doc comment.</summary>
        public abstract class Element
        {
        }

        /// <summary>A tag with types and a description: <c>@tag type1|type2 ... description</c>.</summary>
        public abstract class TypeVarDescTag : Element
        {
            protected TypeVarDescTag(string typeNames, string description)
            {
                TypeNamesArray = typeNames.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                Description = description;
            }

            public string[] TypeNamesArray { get; }
            public string Description { get; }
        }

        /// <summary><c>@param type $name description</c>; VariableName includes the <c>$</c>.</summary>
        public sealed class ParamTag : TypeVarDescTag
        {
            public ParamTag(string typeNames, string variableName, string description) : base(typeNames, description)
            {
                VariableName = variableName;
            }

            public string VariableName { get; }
        }

        /// <summary><c>@return type description</c>.</summary>
        public sealed class ReturnTag : TypeVarDescTag
        {
            public ReturnTag(string typeNames, string description) : base(typeNames, description) { }
        }

        /// <summary><c>@var type [$name] description</c>.</summary>
        public sealed class VarTag : TypeVarDescTag
        {
            public VarTag(string typeNames, string description) : base(typeNames, description) { }
        }

        private readonly List<Element> elements = new List<Element>();

        /// <param name="text">The doc comment, with or without its <c>/**</c>, <c>*</c> and <c>*/</c> marks.</param>
        public PHPDocBlock(string text)
        {
            foreach (var rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("/**")) line = line.Substring(3);
                if (line.EndsWith("*/")) line = line.Substring(0, line.Length - 2);
                line = line.Trim().TrimStart('*').Trim();
                if (!line.StartsWith("@"))
                    continue;

                // @tag type [$name] description
                string[] words = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                string tag = words[0], type = words.Length > 1 ? words[1] : string.Empty;
                string rest = words.Length > 2 ? words[2].Trim() : string.Empty;
                switch (tag)
                {
                    case "@param":
                        string[] nameAndText = rest.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        string name = nameAndText.Length > 0 && nameAndText[0].StartsWith("$") ? nameAndText[0] : null;
                        string description = name == null ? rest : (nameAndText.Length > 1 ? nameAndText[1].Trim() : string.Empty);
                        elements.Add(new ParamTag(type, name, description));
                        break;
                    case "@return":
                        elements.Add(new ReturnTag(type, rest));
                        break;
                    case "@var":
                        elements.Add(new VarTag(type, rest));
                        break;
                }
            }
        }

        public IEnumerable<ParamTag> Params { get { return elements.OfType<ParamTag>(); } }

        /// <summary>The <c>@return</c> tag, or null.</summary>
        public ReturnTag Returns { get { return GetElement<ReturnTag>(); } }

        /// <summary>The first tag of type <typeparamref name="T"/>, or null.</summary>
        public T GetElement<T>() where T : Element
        {
            return elements.OfType<T>().FirstOrDefault();
        }
    }
}

namespace PHP.Core.PHPDocBlock
{
    /// <summary>Placeholder: src/ imports this namespace; the tag types are nested in PHP.Core.AST.PHPDocBlock.</summary>
    public static class PHPDocBlockPlaceholder
    {
    }
}
