using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
	/// <summary>
	/// Finds members of declarations and works out the type and value of declared constants.
	/// </summary>
	public static class DeclarationsExtensions
	{
		/// <summary>
		/// Methods of the type itself with the given name; inherited methods are not included.
		/// </summary>
		public static IEnumerable<MethodDecl> GetMethods(this TypeDecl type, Name name)
		{
			return type.Members.OfType<MethodDecl>().Where(method => method.Name.Equals(name));
		}

		/// <summary>
		/// Fields of all the field declaration lists of the type, in declaration order.
		/// </summary>
		public static IEnumerable<FieldDecl> GetFields(this TypeDecl type)
		{
			return type.Members.OfType<FieldDeclList>().SelectMany(list => list.Fields);
		}

		/// <summary>
		/// Gives the unknown constant when the type itself declares no constant of that name.
		/// </summary>
		public static ConstantInfo GetConstant(this TypeDecl type, VariableName name)
		{
			foreach (ClassConstDeclList list in type.Members.OfType<ClassConstDeclList>())
			{
				foreach (ClassConstantDecl constant in list.Constants)
				{
					if (constant.Name.Equals(name))
					{
						return constant.GetConstantInfo();
					}
				}
			}

			return ConstantInfo.UnknownConstant;
		}

		/// <summary>
		/// The info is worked out on the first call and kept on the declaration, so every call
		/// returns the same instance. A literal initializer gives its type code; the value is the
		/// constant value of the initializer, or null when it has none.
		/// </summary>
		public static ConstantInfo GetConstantInfo(this ConstantDecl decl)
		{
			ConstantInfo info = decl.Properties.GetProperty<ConstantInfo>();
			if (info == null)
			{
				Literal literal = decl.Initializer as Literal;
				object value = decl.Initializer.GetValue();
				info = new ConstantInfo(
					literal != null ? literal.GetLiteralTypeCode() : PhpTypeCode.Unknown,
					value == ExpressionValue.NotAConstant ? null : value,
					decl);
				decl.Properties.SetProperty<ConstantInfo>(info);
			}

			return info;
		}

		/// <summary>
		/// A bool literal gives True or False by its value.
		/// </summary>
		public static PhpTypeCode GetLiteralTypeCode(this Literal literal)
		{
			if (literal is IntLiteral)
				return PhpTypeCode.Integer;
			if (literal is LongIntLiteral)
				return PhpTypeCode.LongInt;
			if (literal is DoubleLiteral)
				return PhpTypeCode.Double;
			if (literal is StringLiteral || literal is BinaryStringLiteral)
				return PhpTypeCode.String;
			if (literal is BoolLiteral)
				return (bool)literal.ValueObj ? PhpTypeCode.True : PhpTypeCode.False;
			if (literal is NullLiteral)
				return PhpTypeCode.Null;

			return PhpTypeCode.Unknown;
		}
	}
}
