/*
 * Describes one source file by its full path and its parsed global code, and holds sets for the
 * type declarations, functions, global constants and dependent files linked to it. Equality and
 * hashing use only the path, so two instances with the same path count as the same key in sets and
 * dictionaries.
 */
namespace PHP.ControlFlow.Framework.Tables
{
	using PHP.Core;
	using PHP.Core.AST;
	using System;
	using System.Collections.Generic;

    public class FileInfo : IFileInfo,IEquatable<FileInfo>
	{
		public FileInfo(FullPath path, GlobalCode globalCode)
		{
            // Each set starts empty and is filled by callers through the exposed ISet references,
            // since only the property setters are private.
            this.Types = new HashSet<TypeDecl>();
            this.Functions = new HashSet<FunctionDecl>();
            this.GlobalConstants = new HashSet<ConstantInfo>();
            this.Dependents = new HashSet<IFileInfo>();

            this.GlobalCode = globalCode;
			this.Path = path;
		}

		public FullPath Path { get; private set; }
		public GlobalCode GlobalCode { get; private set; }

		public ISet<TypeDecl> Types { get; private set; }
		public ISet<FunctionDecl> Functions { get; private set; }
        public ISet<ConstantInfo> GlobalConstants { get; private set; }

        public ISet<IFileInfo> Dependents { get; private set; }

        public override bool Equals(object obj)
        {
            var v = obj as FileInfo;
            if (v == null) return false;

            return Equals(v);
        }

        public bool Equals(FileInfo other)
        {
            return Path.Equals(other.Path);        
        }

        public override int GetHashCode()
        {
            return Path.GetHashCode();        
        }

        public override string ToString()
        {
            return Path.ToString();
        }
	}
}
