/*
 * Singleton type info for unresolved types: every method, field and constant lookup gives an
 * unknown answer, and the type is neither sealed nor an interface.
 */
using System.Collections.Generic;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class UnknownTypeInfo : ITypeInfo
	{
		public static readonly UnknownTypeInfo Instance = new UnknownTypeInfo();

		private UnknownTypeInfo()
		{
		}

		public bool IsSealed
		{
			get { return false; }
		}

		public bool IsInterface
		{
			get { return false; }
		}

		public IRoutineTypesInfo GetMethodTypesInfo(TablesContext ctx, Name name)
		{
			return UnknownRoutineTypesInfo.Instance;
		}

		public IFieldTypeInfo GetField(TablesContext ctx, VariableName name)
		{
			// A new FieldInfo per call, with AnyType for both types and no declaration.
			return new FieldInfo(ExTypeInfoData.AnyType, ExTypeInfoData.AnyType);
		}

		public IConstantTypeInfo GetConstant(TablesContext ctx, VariableName name)
		{
			return ConstantInfo.UnknownConstant;
		}

		public IEnumerable<QualifiedName> ImplementedInterfaces
		{
			// Null rather than an empty sequence, so callers must check before enumerating.
			get { return null; }
		}

		public QualifiedName? SuperType
		{
			get { return null; }
		}
	}
}
