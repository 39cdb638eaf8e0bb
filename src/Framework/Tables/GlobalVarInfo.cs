/*
 * Collects the type inferred for one global variable per file and merges them into one cached
 * type, which is invalidated whenever a file's type is set.
 */
using System.Collections.Generic;
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class GlobalVarInfo
	{
		/// <summary>
		/// Cached merge; null means it must be recomputed.
		/// </summary>
		private ExTypeInfoData merged;
		private IDependencyResolver dependencyResolver;
		private IDictionary<IFileInfo, ExTypeInfoData> inferredTypes = new Dictionary<IFileInfo, ExTypeInfoData>();

		internal GlobalVarInfo(IDependencyResolver dependencyResolver)
		{
			this.dependencyResolver = dependencyResolver;
		}

		public IEnumerable<IFileInfo> UsedInFiles
		{
			get { return this.inferredTypes.Keys; }
		}

		public ExTypeInfoData GetInferredType(TablesContext ctx)
		{
			// Done on every call, before the cache check, so each reader depends on all files that
			// set a type.
			this.dependencyResolver.AddDependencyOnGlobalVar(ctx, this);

			if (this.merged != null)
			{
				return this.merged;
			}

			this.merged = ExTypeInfoData.Uninitialized;
			foreach (var pair in this.inferredTypes)
			{
				this.merged = this.merged.Merge(pair.Value);
			}

			// With no files, or only uninitialized entries, the result falls back to AnyType.
			if (this.merged.IsUninitialized)
			{
				this.merged = ExTypeInfoData.AnyType;
			}

			return this.merged;
		}

		public ExTypeInfoData GetInferredTypeFor(IFileInfo file)
		{
			ExTypeInfoData result;
			if (!this.inferredTypes.TryGetValue(file, out result))
			{
				return ExTypeInfoData.Uninitialized;
			}

			return result;
		}

		public void SetInferredType(IFileInfo file, ExTypeInfoData value)
		{
			this.merged = null;
			this.inferredTypes[file] = value;
		}
	}
}
