/*
 * Exposes a declared class or interface to type analysis, sending method, field and constant
 * lookups to the dependency resolver so each records the asking file as a dependent.
 */
using System.Collections.Generic;
using PHP.ControlFlow.Framework.Utils;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
	public sealed class TypeDeclTypeInfo : ITypeInfo
	{
		private IDependencyResolver dependencyResolver;

		internal TypeDeclTypeInfo(TypeDecl typeDecl, IDependencyResolver dependencyResolver)
		{
			this.TypeDecl = typeDecl;
			this.dependencyResolver = dependencyResolver;
		}

		public TypeDecl TypeDecl { get; private set; }

		/// <summary>
		/// Final classes are sealed; a null declaration reads as not sealed.
		/// </summary>
		public bool IsSealed
		{
			get { return this.TypeDecl != null && this.TypeDecl.MemberAttributes.HasFlag(PhpMemberAttributes.Final); }
		}

		public bool IsInterface
		{
			get { return this.TypeDecl.MemberAttributes.HasFlag(PhpMemberAttributes.Interface); }
		}

		public IRoutineTypesInfo GetMethodTypesInfo(TablesContext ctx, Name name)
		{
			// When the lookup gives no method, the permissive unknown routine info is returned and
			// no dependency is recorded.
			MethodDecl method = this.TypeDecl.GetMethods(name).SingleOrDefaultNoException();
			if (method != null)
			{
				return this.dependencyResolver.GetRoutineTypesInfo(ctx, new RoutineDecl(method, this.TypeDecl));
			}

			return UnknownRoutineTypesInfo.Instance;
		}

		public IFieldTypeInfo GetField(TablesContext ctx, VariableName name)
		{
			return this.dependencyResolver.GetField(ctx, this.TypeDecl, name);
		}

		public IConstantTypeInfo GetConstant(TablesContext ctx, VariableName name)
		{
			return this.dependencyResolver.GetConstant(ctx, this.TypeDecl, name);
		}

		/// <summary>
		/// Lazily yields the names in the implements list on each enumeration.
		/// </summary>
		public IEnumerable<QualifiedName> ImplementedInterfaces
		{
			get
			{
				foreach (var i in this.TypeDecl.ImplementsList)
				{
					yield return i.QualifiedName;
				}
			}
		}

		public QualifiedName? SuperType
		{
			get
			{
				// Null when the declaration has no base class.
				return this.TypeDecl.BaseClassName == null ? (QualifiedName?)null : this.TypeDecl.BaseClassName.Value.QualifiedName;
			}
		}
	}
}
