/*
 * Value identifying a routine for analysis: a function, a method with its owning type, a file's
 * global code, or a shared sentinel for an unknown routine without side effects. The one data
 * field holds the node or FileInfo, and the properties branch on its runtime type and on TypeDecl.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;

namespace PHP.ControlFlow.Framework.Tables
{
	[DebuggerDisplay("RoutineDecl ({Name})")]
	public struct RoutineDecl
	{
		private static readonly Expression DummyInitValue = new IntLiteral(default(Span), 0);

		private static readonly LangElement NoSideEffectsUnknownRoutineDeclElementInstance =
			new NoSideEffectsUnknownRoutineDeclElement();

		/// <summary>
		/// Sixteen copies of one parameter built with DummyInitValue; global code and the sentinel
		/// both report this signature.
		/// </summary>
		private static readonly Signature NoSideEffectsSignature =
			new Signature(false, new List<FormalParam>(
				Enumerable.Repeat(new FormalParam(default(Span), "x", null, false, DummyInitValue, null), 16)));


		public static readonly RoutineDecl NoSideEffectsUnknownRoutineDecl =
			new RoutineDecl(NoSideEffectsUnknownRoutineDeclElementInstance);


		/// <summary>
		/// A LangElement for functions, methods and the sentinel, a FileInfo for global code, and
		/// null for default(RoutineDecl).
		/// </summary>
		private object data;

		public RoutineDecl(
			LangElement decl,
			TypeDecl type = null)
			: this()
		{
			this.data = decl;
			this.TypeDecl = type;
		}

		public static RoutineDecl CreateGlobalCode(FileInfo file)
		{
			return new RoutineDecl()
			{
				data = file,
			};
		}

		public bool IsValid
		{
			get { return this.data != null; }
		}

		public bool IsGlobalCode
		{
			get { return this.data is FileInfo; }
		}

		public LangElement GenericRoutineDecl
		{
			get { return this.data as LangElement; }
		}

		public TypeDecl TypeDecl { get; private set; }

		public FileInfo GlobalCodeFileInfo
		{
			get { return this.data as FileInfo; }
		}

		public MethodDecl MethodDecl
		{
			// Direct casts: calling the wrong one for the stored node throws InvalidCastException.
			get { return (MethodDecl)this.data; }
		}

		public FunctionDecl FunctionDecl
		{
			get { return (FunctionDecl)this.data; }
		}

		/// <summary>
		/// Methods are told apart only by a non-null TypeDecl, so a method must be constructed with
		/// its type.
		/// </summary>
		public bool IsMethod
		{
			get { return this.TypeDecl != null; }
		}

		public Signature Signature
		{
			get
			{
				if (this.IsGlobalCode || this.data == NoSideEffectsUnknownRoutineDeclElementInstance)
				{
					return NoSideEffectsSignature;
				}

				if (this.IsMethod)
				{
					return this.MethodDecl.Signature;
				}

				return this.FunctionDecl.Signature;
			}
		}

		public Name Name
		{
			get
			{
				// The sentinel is compared by reference before anything else.
				if (this.data == NoSideEffectsUnknownRoutineDeclElementInstance)
				{
					return new Name("Unknown");
				}

				if (this.IsGlobalCode)
				{
					return new Name("GlobalCode");
				}

				if (this.IsMethod)
				{
					return this.MethodDecl.Name;
				}

				return this.FunctionDecl.Name;
			}
		}

		public override string ToString()
		{
			if (this.data == NoSideEffectsUnknownRoutineDeclElementInstance)
			{
				return "Unknown";
			}

			if (this.IsGlobalCode)
			{
				return "GlobalCode";
			}

			// Methods print as the type name, a dot and the routine name.
			string type = this.IsMethod ? this.TypeDecl.Name + "." : string.Empty;
			return type + this.Name;
		}

		/// <summary>
		/// Placeholder node used only as an identity marker; visiting it throws.
		/// </summary>
		private class NoSideEffectsUnknownRoutineDeclElement : LangElement
		{
			public NoSideEffectsUnknownRoutineDeclElement()
				: base(default(Span))
			{
			}

			public override void VisitMe(TreeVisitor visitor)
			{
				throw new System.NotImplementedException();
			}
		}
	}
}
