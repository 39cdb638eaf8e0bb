/*
 * Combines several ITypeTables in the order added: each query returns the first non-null answer,
 * falling back to the Unknown singletons or, for global variables, to null.
 */
using System.Collections.Generic;
using PHP.ControlFlow.Framework.Utils;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class Tables : ITypeTables
	{
		private List<ITypeTables> tables;

		private Tables()
		{
		}

		public Tables(params ITypeTables[] tables)
		{
			this.tables = new List<ITypeTables>(tables);
		}

		public bool HasAnyChildren
		{
			get { return this.tables.Count > 0; }
		}

		/// <summary>
		/// Added tables are consulted after those already present.
		/// </summary>
		public void AddTables(ITypeTables typeTables)
		{
			this.tables.Add(typeTables);
		}

		public IRoutineTypesInfo GetFunctionTypesInfo(TablesContext ctx, QualifiedName name, int parametersCount)
		{
			// Order matters: an earlier table shadows a later one for the same name.
			foreach (var table in this.tables)
			{
				IRoutineTypesInfo typesInfo = table.GetFunctionTypesInfo(ctx, name, parametersCount);
				if (typesInfo != null)
				{
					return typesInfo;
				}
			}

			// Never null: an unresolved function becomes the permissive UnknownRoutineTypesInfo.
			return UnknownRoutineTypesInfo.Instance;
		}

		public ITypeInfo GetType(QualifiedName name)
		{
			foreach (var table in this.tables)
			{
				ITypeInfo type = table.GetType(name);
				if (type != null)
				{
					return type;
				}
			}

			return UnknownTypeInfo.Instance;
		}

		public IConstantTypeInfo GetGlobalConstant(TablesContext ctx, QualifiedName name)
		{
			foreach (var table in this.tables)
			{
				IConstantTypeInfo constant = table.GetGlobalConstant(ctx, name);
				if (constant != null)
				{
					return constant;
				}
			}

			return ConstantInfo.UnknownConstant;
		}

		public IGlobalVarInfo GelGlobalVar(TablesContext ctx, VariableName name)
		{
			foreach (var table in this.tables)
			{
				IGlobalVarInfo globalVar = table.GelGlobalVar(ctx, name);
				if (globalVar != null)
				{
					return globalVar;
				}
			}

			// Unlike the other lookups there is no unknown fallback; callers receive null.
			return null;
		}
	}
}
