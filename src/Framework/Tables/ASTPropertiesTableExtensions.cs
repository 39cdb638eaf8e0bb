using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Analyses;

namespace PHP.ControlFlow.Framework.Tables
{
	/// <summary>
	/// Provides access to custom <see cref="LangElement"/> properties.
	/// </summary>
	/// <remarks>
	/// Custom properties are added to <see cref="LangElement"/> instances during syntax tree analysis phase!
	/// </remarks>
	public static class ASTPropertiesTableExtensions
	{
		#region File

		/// <summary>
		/// Gets the source file of this declaration.
		/// </summary>
		/// <param name="decl"></param>
		/// <returns>The source file of the AST element.</returns>
		public static IFileInfo GetFileInfo(this LangElement decl)
		{
			return decl.Properties.GetProperty<FileInfo>();
		}

		// GetFileInfo for routine decls
		public static IFileInfo GetFileInfo(this RoutineDecl decl)
		{
			// Global code has no generic declaration, so its file is kept on the declaration
			// itself.
			if (decl.IsGlobalCode) return decl.GlobalCodeFileInfo;
			else return decl.GenericRoutineDecl.GetFileInfo();
		}

		internal static void SetFileInfo(this LangElement decl, FileInfo fileInfo)
		{
			// Only one FileInfo can be stored per element, so setting it again replaces the
			// earlier value.
			decl.Properties.SetProperty<FileInfo>(fileInfo);
		}

		#endregion

		#region TypeRef

		public static ITypeInfo GetITypeInfo(this TypeRef typeRef)
		{
			return typeRef.Properties.GetProperty<ITypeInfo>();
		}

		internal static void SetITypeInfo(this TypeRef typeRef, ITypeInfo typeInfo)
		{
			typeRef.Properties.SetProperty<ITypeInfo>(typeInfo);
		}

		#endregion

		#region ConstUse

		public static IConstantTypeInfo GetIConstantTypeInfo(this ConstantUse constUse)
		{
			return constUse.Properties.GetProperty<IConstantTypeInfo>();
		}

		internal static void SetIConstantTypeInfo(this ConstantUse constUse, IConstantTypeInfo typeInfo)
		{
			constUse.Properties.SetProperty<IConstantTypeInfo>(typeInfo);
		}

		#endregion

		#region FuncCall

		public static RoutineReference GetIRoutineTypesInfo(this FunctionCall call)
		{
			// Calls that were never resolved have no stored reference.
			var reference = call.GetProperty<RoutineReference>();
			if (reference != null) return reference;
			// Callers never receive null: a fresh reference to the shared unknown routine is built
			// on each call, and it is not stored back on the call.
			return new RoutineReference(UnknownRoutineTypesInfo.Instance, true);
		}

		public static void SetIRoutineTypesInfo(this FunctionCall call, RoutineReference reference)
		{
			call.Properties.SetProperty<RoutineReference>(reference);
		}

		#endregion
	}
}
