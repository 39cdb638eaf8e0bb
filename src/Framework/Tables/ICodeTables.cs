using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.PointsTo;

namespace PHP.ControlFlow.Framework.Tables
{
    /// <summary>
    /// Represents a caching system for code that allows its modification with
    /// partial invalidation of cached information.
    /// </summary>
    public interface ICodeTables
    {
        /// <summary>
        /// Gets current settings of this instance.
        /// </summary>
        CodeTablesSettings Settings { get; }

        #region Inspection

        /// <summary>
        /// Gets enumeration of files registered to this instance.
        /// </summary>
        IEnumerable<FileInfo> Files { get; }

        /// <summary>
        /// Gets <see cref="ConstantDecl"/> by global name.
        /// </summary>
        ConstantInfo GetGlobalConstant(QualifiedName name);

        /// <summary>
        /// Gets methods that declares the <paramref name="name"/>. If the method does not
        /// have any declaration then null or empty set is returned. Otherwise there should
        /// be at least one declaration.
        /// </summary>
        IEnumerable<FunctionDecl> GetFunction(QualifiedName name);

        /// <summary>
        /// Gets <see cref="FunctionDecl"/>s by name possibly with 
        /// wildcards ? and *.
        /// </summary>
        IEnumerable<FunctionDecl> GetFunctions(string wildcard);

        /// <summary>
        /// Gets types that declares the <paramref name="typeName"/>. If the method does not
        /// have any declaration then null or empty set is returned. Otherwise there should
        /// be at least one declaration.
        /// </summary>
        IEnumerable<TypeDecl> GetType(QualifiedName typeName);

        /// <summary>
        /// Gets <see cref="TypeDecl"/>s by full name possibly with 
        /// wildcards ? and *.
        /// </summary>
        IEnumerable<TypeDecl> GetTypes(string wildcard);


        #endregion
        #region Code update

        /// <summary>
        /// Raised when cached declarations are dropped, so that dependent results can be
        /// invalidated.
        /// </summary>
        event RemovedEventHandler<FileInfo> OnFileRemoved;
        event RemovedEventHandler<FunctionDecl> OnFunctionRemoved;
        event RemovedEventHandler<TypeDecl> OnTypeRemoved;
        event RemovedEventHandler<ConstantDecl> OnGlobalConstantRemoved;

        /// <summary>
        /// Remove AST from the cached collection called by filename.
        /// </summary>
        void RemoveAST(string filename);

        /// <summary>
        /// Add AST to the cached collection called by filename.
        /// </summary>
        FileInfo UpdateAST(string filename, GlobalCode globalCode);


        #endregion
    }
}
