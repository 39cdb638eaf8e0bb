/*
 * Describes a constant's PHP type code, optionally its value and its declaring node;
 * UnknownConstant is one shared instance with Unknown type and nothing else.
 */
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class ConstantInfo : IConstantTypeInfo
	{
		public static readonly ConstantInfo UnknownConstant = new ConstantInfo(PhpTypeCode.Unknown);

		public ConstantInfo(PhpTypeCode type, object value = null, ConstantDecl decl = null)
		{
			this.Type = type;
			this.Value = value;
			this.ConstantDecl = decl;
		}

		public PhpTypeCode Type { get; private set; }

		/// <summary>
		/// A constant whose stored value is null reports no value.
		/// </summary>
		public bool HasValue
		{
			get { return this.Value != null; }
		}

		public object Value { get; private set; }

		public ConstantDecl ConstantDecl { get; private set; }
	}
}
