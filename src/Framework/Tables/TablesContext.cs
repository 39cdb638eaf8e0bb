/*
 * Identifies where a table lookup comes from: the routine, the file that becomes a dependent, and
 * optionally the current node. Flags tell an initialized context from default(TablesContext) and
 * mark the shared no-tracking context.
 */
using System;
using PHP.ControlFlow.Framework.Utils;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables
{
	public struct TablesContext
	{
		public static readonly TablesContext NoDependencyTracking;

		[Flags]
		private enum ContextFlags : byte
		{
			Initialized = 0x01,
			NoTracking = 0x02
		};

		private ContextFlags flags;

		public TablesContext(RoutineDecl routine, IFileInfo file, LangElement element = null)
			: this()
		{
			this.RoutineDecl = routine;
			this.File = file;
			this.CurrentElement = element;
			this.flags = ContextFlags.Initialized;
		}

		public TablesContext(FileInfo file)
			: this()
		{
			this.File = file;
			this.flags = ContextFlags.Initialized;
		}

		static TablesContext()
		{
			// The null argument selects the FileInfo constructor, since RoutineDecl is a struct;
			// the result is initialized with no file.
			NoDependencyTracking = new TablesContext(null);
			NoDependencyTracking.flags |= ContextFlags.NoTracking;
		}

		public RoutineDecl RoutineDecl { get; private set; }

		public IFileInfo File { get; private set; }

		public LangElement CurrentElement { get; private set; }

		public bool IsGlobalContext
		{
			// True for global code and for a default RoutineDecl, both lacking a LangElement.
			get { return this.RoutineDecl.GenericRoutineDecl == null; }
		}

		public bool IsValid
		{
			get { return this.flags.HasFlag(ContextFlags.Initialized); }
		}

		public bool HasNoDependencyTrackingFlag
		{
			get { return this.flags.HasFlag(ContextFlags.NoTracking); }
		}

		public QualifiedName SelfType
		{
			get
			{
				// Functions and global code give default(QualifiedName).
				if (!this.RoutineDecl.IsMethod)
				{
					return default(QualifiedName);
				}

				return this.RoutineDecl.TypeDecl.GetQualifiedName();
			}
		}
	}
}
