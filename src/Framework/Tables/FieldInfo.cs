/*
 * Holds a field's declared (expected) and inferred types plus its declaration, and picks one type
 * for the analysis through ITypedElement.
 */
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class FieldInfo : IFieldTypeInfo, ITypedElement
	{
		public FieldInfo(ExTypeInfoData expectedType, ExTypeInfoData inferredType, FieldDecl fieldDecl = null)
		{
			this.ExpectedType = expectedType;
			this.InferredType = inferredType;
			this.FieldDecl = fieldDecl;
		}

		public ExTypeInfoData ExpectedType { get; private set; }

		/// <summary>
		/// Settable within the assembly so the analysis can refine the inferred type after
		/// creation.
		/// </summary>
		public ExTypeInfoData InferredType { get; internal set; }

		public FieldDecl FieldDecl { get; private set; }

		public bool IsUnknown
		{
			get { return this.ExpectedType.IsAnyType && this.InferredType.IsAnyType; }
		}

		/// <summary>
		/// Expected type wins unless it is null or AnyType, then the inferred type unless null or
		/// uninitialized, else AnyType; e.g. expected AnyType with inferred Uninitialized yields
		/// AnyType.
		/// </summary>
		ExTypeInfoData ITypedElement.Type
		{
			get
			{
				if (this.ExpectedType != null && !this.ExpectedType.IsAnyType)
				{
					return this.ExpectedType;
				}

				if (this.InferredType != null && !this.InferredType.IsUninitialized)
				{
					return this.InferredType;
				}

				return ExTypeInfoData.AnyType;
			}
		}

		public override string ToString()
		{
			if (this.FieldDecl == null)
			{
				return "FieldInfo (unknown field)";
			}

			return this.FieldDecl.Name.Value;
		}
	}
}
