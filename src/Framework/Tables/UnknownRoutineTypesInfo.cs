/*
 * Singleton answer for unresolved routines that assumes the least: AnyType for the return and
 * every parameter, no mandatory parameters, and not sealed.
 */
using System.Linq;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class UnknownRoutineTypesInfo : IRoutineTypesInfo
	{
		public static readonly IRoutineTypesInfo Instance = new UnknownRoutineTypesInfo();

		private UnknownRoutineTypesInfo()
		{
			this.TypeInfoContext = new TypeInfoContext(Enumerable.Empty<TypeRef>());
		}

		public TypeInfoContext TypeInfoContext { get; private set; }

		public ExTypeInfo GetReturnType(TypeInfoContext ctx)
		{
			return ExTypeInfo.AnyType;
		}

		/// <summary>
		/// Both reference flags are true, so callers treat the result as possibly a reference.
		/// </summary>
		public bool CanReturnReference
		{
			get { return true; }
		}

		public bool MustReturnReference
		{
			get { return true; }
		}

		public int MandatoryParametersCount
		{
			get { return 0; }
		}

		public bool IsSealed
		{
			get { return false; }
		}

		/// <summary>
		/// No parameter is known to be by reference, yet any one may be.
		/// </summary>
		public bool IsParamPassedByRef(int index)
		{
			return false;
		}

		public bool CanParamBePassedByRef(int index)
		{
			return true;
		}

		public ExTypeInfo GetParamTypeInfo(int index, TypeInfoContext ctx)
		{
			return ExTypeInfo.AnyType;
		}
	}
}
