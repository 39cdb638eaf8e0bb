// Replacement (stand-in) of the outside PHP.Core syntax-tree library: only what src/ calls.
using System;
using System.Collections.Generic;
using PHP.Core.Text;

namespace PHP.Core.AST
{
    /// <summary>
    /// Annotations stored on a node. Keys are compared by identity (private key objects or
    /// <see cref="Type"/> objects); an absent key reads as null.
    /// </summary>
    public class PropertyCollection
    {
        private readonly Dictionary<object, object> items = new Dictionary<object, object>();

        public object GetProperty(object key)
        {
            object value;
            return items.TryGetValue(key, out value) ? value : null;
        }

        public void SetProperty(object key, object value)
        {
            items[key] = value;
        }

        public bool RemoveProperty(object key)
        {
            return items.Remove(key);
        }

        public T GetProperty<T>()
        {
            object value = GetProperty(typeof(T));
            return value == null ? default(T) : (T)value;
        }

        public void SetProperty<T>(T value)
        {
            SetProperty(typeof(T), value);
        }
    }

    public abstract class AstNode
    {
        private PropertyCollection properties;

        /// <summary>The node's annotations, created on first use.</summary>
        public PropertyCollection Properties
        {
            get { return properties ?? (properties = new PropertyCollection()); }
        }

        public T GetProperty<T>()
        {
            return Properties.GetProperty<T>();
        }
    }

    public abstract class LangElement : AstNode
    {
        protected LangElement(Span span)
        {
            Span = span;
        }

        public Span Span { get; }

        /// <summary>Calls the visitor's Visit method for this node's own kind; walks no children.</summary>
        public abstract void VisitMe(TreeVisitor visitor);
    }

    public abstract class Expression : LangElement
    {
        protected Expression(Span span)
            : base(span)
        {
        }

        /// <summary>The operator of the expression; <see cref="Operations.None"/> if it has none.</summary>
        public virtual Operations Operation { get { return Operations.None; } }

        /// <summary>Raw storage for the project's type information; 0 on a fresh node.</summary>
        public ulong TypeInfoValue { get; set; }

        /// <summary>Whether the expression may be passed to a by-reference parameter.</summary>
        public virtual bool AllowsPassByReference { get { return false; } }
    }

    public abstract class Statement : LangElement
    {
        protected Statement(Span span)
            : base(span)
        {
        }
    }

    public static class ExpressionExtensions
    {
        /// <summary>True for expressions that can be assigned to: variables, items and fields.</summary>
        public static bool CanBeLValue(this Expression x)
        {
            return x is VariableUse;
        }
    }
}
