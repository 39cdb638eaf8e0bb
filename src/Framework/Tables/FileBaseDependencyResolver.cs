/*
 * Answers type-analysis lookups for routines, fields, class constants, global constants and global
 * variables, recording which file depended on which. Lookups add the asking file (ctx.File) to the
 * Dependents of the declaring file. When the code tables raise OnFileRemoved, each dependent
 * file's cached routine and field results are discarded through the analyses runner. Routine
 * results come from the runner on demand, with a guard against recursive analysis.
 */
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class FileBaseDependencyResolver : IDependencyResolver, ITypeTables
	{
		private static readonly Logger log = new Logger("dependency-resolver");

		private IAnalysesRunner runner;
		private ICodeTables codeTables;
		private CodeTablesSettings settings;
		/// <summary>
		/// Routines whose analysis is in progress; a lookup of one of them returns null instead of
		/// starting the analysis again.
		/// </summary>
		private HashSet<LangElement> currentlyAnalyzed = new HashSet<LangElement>();
		/// <summary>
		/// One shared GlobalVarInfo per variable name, created on first request.
		/// </summary>
		private IDictionary<VariableName, GlobalVarInfo> globalVars = new Dictionary<VariableName, GlobalVarInfo>();

		public FileBaseDependencyResolver(IAnalysesRunner runner, ICodeTables codeTables)
		{
			this.codeTables = codeTables;
			this.runner = runner;
			this.codeTables.OnFileRemoved += this.RemoveResultsForDependantsOn;
			this.settings = codeTables.Settings;
		}

		public RoutineTypesInfo GetRoutineTypesInfo(TablesContext tablesCtx, RoutineDecl routine)
		{
			log.WriteLine("GetRoutineTypesInfo for routine {0}", routine);
			// Recorded before any early return, so even a recursive or cached lookup makes the
			// caller's file a dependent.
			this.AddDependency(tablesCtx, routine.GenericRoutineDecl);

			if (this.currentlyAnalyzed.Contains(routine.GenericRoutineDecl))
			{
				log.WriteLine("The routine is being analyzed already. Returning null");
				return null;
			}

			var routineTypesInfo = routine.GetRoutineTypesInfo();
			if (routineTypesInfo != null)
			{
				log.WriteLine("The routine has been analyzed already. Returning previous results.");
				return routineTypesInfo;
			}

			var context = routine.GenericRoutineDecl.GetRoutineContext();
			if (context != null)
			{
				log.WriteLine("The routine has been analyzed already. Returning previous results.");
				return context.RoutineTypesInfo;
			}

			// Marked before RunAnalyses and cleared after it, so nested lookups of the same
			// routine hit the guard above.
			this.currentlyAnalyzed.Add(routine.GenericRoutineDecl);
			log.WriteLine("The routine is going to be analyzed.");
			var result = this.runner.RunAnalyses(routine);
			this.currentlyAnalyzed.Remove(routine.GenericRoutineDecl);
			log.WriteLine("The routine {0} analysis is done.", routine);
			return result;
		}

		public FieldInfo GetField(TablesContext ctx, TypeDecl type, VariableName name)
		{
			FieldDecl found = null;
			FieldDeclList fdlFound = null;

			foreach (FieldDeclList fdl in type.Members.OfType<FieldDeclList>())
			{
				foreach (FieldDecl fd in fdl.Fields)
				{
					if (fd.Name.Equals(name))
					{
						found = fd;
						fdlFound = fdl;
						break;
					}
				}
			}

			// An unknown field records no dependency and gets a fresh FieldInfo with AnyType for
			// both types and no declaration.
			if (found == null)
			{
				return new FieldInfo(ExTypeInfoData.AnyType, ExTypeInfoData.AnyType, found);
			}

			this.AddDependency(ctx, found);

			FieldInfo fi;
			if (!found.TryGetFieldInfo(out fi))
			{
				ExTypeInfoData expectedType = ExTypeInfoData.AnyType;
				// The PHPDoc type is read only when InitFieldTypeInfos is on; the doc block
				// belongs to the whole declaration list, not to one field.
				if (this.settings.InitFieldTypeInfos && fdlFound.PHPDoc != null)
				{
					var tag = fdlFound.PHPDoc.GetElement<PHPDocBlock.TypeVarDescTag>();
					if (tag != null)
					{
						var phpDocCtx = new PHPDocContext(
							type.SourceUnit.Aliases,
							type.Namespace.GetName(),
							this.settings.ImplicitNullTypes,
							x => this.codeTables.GetType(x).Any(),
							type.GetQualifiedName(),
							true,
							true);
						expectedType = tag.GetExTypeInfoData(phpDocCtx);

						// Every other field in the same declaration list shares that doc type, so
						// each gets its own FieldInfo stored now.
						foreach (var fd in fdlFound.Fields)
						{
							if (fd != found)
							{
								fd.SetFieldInfo(new FieldInfo(expectedType, ExTypeInfoData.Uninitialized, fd));
							}
						}
					}
				}

				fi = new FieldInfo(expectedType, ExTypeInfoData.Uninitialized, found);
				found.SetFieldInfo(fi);
			}

			return fi;
		}

		public ConstantInfo GetConstant(TablesContext ctx, TypeDecl type, VariableName constant)
		{
			// The dependency is on the whole type declaration, not on the single constant.
			this.AddDependency(ctx, type);
			return type.GetConstant(constant);
		}

		public void AddDependencyOnGlobalVar(TablesContext ctx, GlobalVarInfo globalVar)
		{
			// Makes the asking file a dependent of every file that has set a type for the
			// variable.
			foreach (var fi in globalVar.UsedInFiles)
			{
				fi.Dependents.Add(ctx.File);
			}
		}

		private IFileInfo AddDependency(TablesContext ctx, LangElement element)
		{
			var fi = element.GetFileInfo();
			fi.Dependents.Add(ctx.File);
			return fi;
		}

		private void RemoveResultsForDependantsOn(IFileInfo file)
		{
			// For every dependent file, drops the results of its functions and of each method and
			// field of its types.
			foreach (var depFile in file.Dependents)
			{
				foreach (var func in depFile.Functions)
				{
					this.runner.RemoveAnalysesResults(new RoutineDecl(func));
				}

				foreach (var type in depFile.Types)
				{
					foreach (MethodDecl method in type.Members.OfType<MethodDecl>())
					{
						this.runner.RemoveAnalysesResults(new RoutineDecl(method, type));
					}

					foreach (FieldDecl field in type.GetFields())
					{
						this.runner.RemoveAnalysesResults(field);
					}
				}
			}
		}

		IRoutineTypesInfo ITypeTables.GetFunctionTypesInfo(
			TablesContext ctx,
			QualifiedName name,
			int parametersCount)
		{
			// When the lookup yields no function, null lets a Tables composite try its next table.
			FunctionDecl function = this.codeTables.GetFunction(name).SingleOrDefaultNoException();
			if (function != null)
			{
				return this.GetRoutineTypesInfo(ctx, new RoutineDecl(function));
			}

			return null;
		}

		ITypeInfo ITypeTables.GetType(QualifiedName name)
		{
			var type = this.codeTables.GetType(name).SingleOrDefaultNoException();
			if (type != null)
			{
				return new TypeDeclTypeInfo(type, this);
			}

			return null;
		}

		IConstantTypeInfo ITypeTables.GetGlobalConstant(TablesContext ctx, QualifiedName name)
		{
			ConstantInfo constantInfo = this.codeTables.GetGlobalConstant(name);
			if (constantInfo.ConstantDecl != null)
			{
				this.AddDependency(ctx, constantInfo.ConstantDecl);
			}

			return constantInfo;
		}

		public IGlobalVarInfo GelGlobalVar(TablesContext ctx, VariableName name)
		{
			GlobalVarInfo gvi;
			if (!this.globalVars.TryGetValue(name, out gvi))
			{
				gvi = new GlobalVarInfo(this);
				this.globalVars[name] = gvi;
			}

			return new GlobalVarInfoWrapper(gvi, ctx);
		}
	}
}
