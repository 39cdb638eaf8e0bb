using System.Collections.Generic;
using PHP.Core;
using PHP.Core.AST;

namespace PHP.ControlFlow.Framework.Tables {
    /// <summary>
    /// Describes one source file and the functions, types and global constants it declares, plus
    /// the files that depend on it.
    /// </summary>
    public interface IFileInfo {
        FullPath Path { get; }
        
        GlobalCode GlobalCode { get; }
        
        ISet<IFileInfo> Dependents { get; }
        
        /// <summary>
        /// Functions declared in the file, even if not defined.
        /// </summary>
        ISet<FunctionDecl> Functions { get; }
        
        ISet<TypeDecl> Types { get; }
        
        ISet<ConstantInfo> GlobalConstants { get; }
    }
}
