/*
 * Singleton constant info for unresolved constants: type Unknown and no value, and unlike
 * ConstantInfo it carries no declaration.
 */
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class UnknownConstantTypeInfo : IConstantTypeInfo
	{
		public static readonly IConstantTypeInfo Instance = new UnknownConstantTypeInfo();

		private UnknownConstantTypeInfo()
		{
		}

		public PhpTypeCode Type
		{
			get { return PhpTypeCode.Unknown; }
		}

		public bool HasValue
		{
			get { return false; }
		}

		public object Value
		{
			get { return null; }
		}
	}
}
