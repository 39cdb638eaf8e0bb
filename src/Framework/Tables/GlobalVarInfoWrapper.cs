/*
 * Pairs a global variable with the type merged at construction; later SetInferredType calls do not
 * change an existing wrapper's Type, and ExpectedType is always AnyType.
 */
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class GlobalVarInfoWrapper : IGlobalVarInfo, ITypedElement
	{
		public GlobalVarInfoWrapper(GlobalVarInfo inner, TablesContext ctx)
		{
			this.GlobalVarInfo = inner;
			this.Type = inner.GetInferredType(ctx);
		}

		public GlobalVarInfo GlobalVarInfo { get; private set; }

		public ExTypeInfoData Type { get; private set; }

		public ExTypeInfoData ExpectedType
		{
			get { return ExTypeInfoData.AnyType; }
		}
	}
}
