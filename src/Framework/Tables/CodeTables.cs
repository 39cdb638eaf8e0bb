/*
 * Keeps a searchable index of the types, functions and global constants declared across parsed PHP
 * files, keyed by qualified name, with one FileInfo per file path. UpdateAST runs the nested
 * FindElements visitor over a file's tree, which adds each declaration to the shared
 * multi-dictionaries and to the new FileInfo's lists. Any earlier FileInfo for the same path is
 * then purged through RemoveElements, which raises the removal events. Several declarations may
 * share one name, so lookups return sequences, while constant lookup treats an ambiguous name as
 * unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core.AST;
using PHP.Core;
using System.Text.RegularExpressions;
using PHP.ControlFlow.Framework.Utils;

namespace PHP.ControlFlow.Framework.Tables
{
    public sealed class CodeTables : ICodeTables
    {
        private MultiDictionary<QualifiedName, TypeDecl> types = new MultiDictionary<QualifiedName, TypeDecl>();
        private MultiDictionary<QualifiedName, FunctionDecl> functions = new MultiDictionary<QualifiedName, FunctionDecl>();
        private MultiDictionary<QualifiedName, ConstantInfo> globalConstants = new MultiDictionary<QualifiedName, ConstantInfo>();

        private IDictionary<FullPath, FileInfo> files = new Dictionary<FullPath, FileInfo>();

        /// <summary>
        /// The one visitor is reused for every file, and it writes straight into this instance's
        /// dictionaries because the constructor hands it the same objects.
        /// </summary>
        private FindElements findElementsVisitor;

        public event RemovedEventHandler<FileInfo> OnFileRemoved;
        public event RemovedEventHandler<FunctionDecl> OnFunctionRemoved;
        public event RemovedEventHandler<TypeDecl> OnTypeRemoved;
        public event RemovedEventHandler<ConstantDecl> OnGlobalConstantRemoved;
        public CodeTablesSettings Settings { get; private set; }

        public CodeTables(CodeTablesSettings settings)
        {
            this.Settings = settings;
            this.findElementsVisitor = new FindElements()
            {
                Functions = this.functions,
                GlobalConstants = this.globalConstants,
                Types = this.types,
            };
        }

        #region Inspection

        public IEnumerable<FileInfo>/*!*/ Files { get { return this.files.Values; } }

        public ConstantInfo GetGlobalConstant(QualifiedName name)
        {
            // Only the simple Name part is compared, after lowering, so TRUE, True or a namespaced
            // true all give the built-in value and never reach the table.
            string lowerName = name.Name.Value.ToLowerInvariant();
            if (lowerName.Equals("true"))
                return new ConstantInfo(TypeAnalysis.PhpTypeCode.True, true);

            if (lowerName.Equals("false"))
                return new ConstantInfo(TypeAnalysis.PhpTypeCode.False, false);

            if (lowerName.Equals("null"))
                return new ConstantInfo(TypeAnalysis.PhpTypeCode.Null, null);

            // A constant declared more than once, like one not declared, is unknown.
            ConstantInfo info = this.globalConstants[name].SingleOrDefaultNoException();
            if (info != null)
                return info;

            return ConstantInfo.UnknownConstant;
        }

        public IEnumerable<FunctionDecl> GetFunction(QualifiedName name)
        {
            return this.functions[name];
        }

        public IEnumerable<FunctionDecl> GetFunctions(string wildcard)
        {
            return WildcardSearch(this.functions, wildcard);
        }

        public IEnumerable<TypeDecl> GetType(QualifiedName typeName)
        {
            return this.types[typeName];
        }

        public IEnumerable<TypeDecl> GetTypes(string wildcard)
        {
            return WildcardSearch(this.types, wildcard);
        }

        #endregion

        #region Code update

        public FileInfo UpdateAST(string filename, GlobalCode globalCode)
        {
            MeasureTime.StartStopwatch("UpdateAST", filename);
            FullPath key = new FullPath(filename);
            FileInfo newFile = new FileInfo(key, globalCode);

            // Restart must come before the visit, since every visitor method writes into
            // CurrentFile.
            this.findElementsVisitor.Restart(newFile);
            globalCode.VisitMe(this.findElementsVisitor);

            FileInfo current;
            // The old file's entries are removed only after the new ones are added. This works
            // because removal takes the specific declaration object: an old and a new function foo
            // briefly share the key foo, and only the old one is taken out.
            if (this.files.TryGetValue(key, out current))
            {
                RemoveElements(current);
            }

            // The indexer replaces the old FileInfo, or adds one for a path seen for the first
            // time.
            this.files[key] = newFile;
            MeasureTime.StopStopwatch("UpdateAST", filename);
            return newFile;
        }

        public void RemoveAST(string filename)
        {
            MeasureTime.StartStopwatch("RemoveAST", filename);
            FullPath key = new FullPath(filename);
            FileInfo current;
            // Removing a path that was never added throws InvalidOperationException rather than
            // being ignored.
            if (this.files.TryGetValue(key, out current))
            {
                RemoveElements(current);
                this.files.Remove(key);
            }
            else
            {
                throw new InvalidOperationException("CodeTables: RemoveAST trying to remove AST that is not in the tables");
            }
            MeasureTime.StopStopwatch("RemoveAST", filename);
        }

        #endregion

        /// <summary>
        /// The wildcard is turned into a regex and matched against each qualified name's string
        /// form, ignoring case as PHP does for these names. All declarations under a matching name
        /// are returned, and the search runs lazily on enumeration.
        /// </summary>
        private static IEnumerable<T> WildcardSearch<T>(MultiDictionary<QualifiedName, T> items, string wildcard) where T : class
        {
            // A wildcard that yields an invalid pattern throws when the result is first
            // enumerated, not when GetFunctions or GetTypes is called, because this method is an
            // iterator.
            Regex r = new Regex(wildcard.WildcardToRegex(), RegexOptions.IgnoreCase);
            foreach (QualifiedName item in items.Keys)
            {
                if (r.IsMatch(item.ToString()))
                {
                    foreach (T x in items[item])
                        yield return x;
                }
            }
        }

        void RemoveElements(FileInfo file)
        {
            // OnFileRemoved fires before any of the file's elements are removed, and each
            // element's own event fires just after that element leaves its table.
            if (this.OnFileRemoved != null)
                this.OnFileRemoved(file);

            foreach (FunctionDecl function in file.Functions)
            {
                this.functions.Remove(function.Name.GetQualifiedName(function.Namespace), function);
                if (this.OnFunctionRemoved != null)
                    this.OnFunctionRemoved(function);
            }

            foreach (TypeDecl type in file.Types)
            {
                this.types.Remove(type.Name.GetQualifiedName(type.Namespace), type);
                if (this.OnTypeRemoved != null)
                    this.OnTypeRemoved(type);
            }

            foreach (ConstantInfo constant in file.GlobalConstants)
            {
                var constantDecl = (GlobalConstantDecl)constant.ConstantDecl;
                // The key is rebuilt exactly as VisitGlobalConstantDecl builds it, so Remove finds
                // the entry that was added.
                var qualifiedName = new Name(constantDecl.Name.Value).GetQualifiedName(constantDecl.Namespace);
                this.globalConstants.Remove(qualifiedName, constant);
                if (this.OnGlobalConstantRemoved != null)
                    this.OnGlobalConstantRemoved(constantDecl);
            }
        }

        private class FindElements : TreeVisitor
        {
            public MultiDictionary<QualifiedName, TypeDecl> Types { get; set; }
            public MultiDictionary<QualifiedName, FunctionDecl> Functions { get; set; }
            public MultiDictionary<QualifiedName, ConstantInfo> GlobalConstants { get; set; }

            public FileInfo CurrentFile { get; private set; }

            public void Restart(FileInfo currentFile)
            {
                this.CurrentFile = currentFile;
            }

            /// <summary>
            /// The base visit is not called, so the type's members are not walked. Fields and
            /// methods get the file info directly below, but only the type itself is indexed.
            /// </summary>
            public override void VisitTypeDecl(TypeDecl x)
            {
                x.SetFileInfo(this.CurrentFile);

                this.Types.Add(x.Name.GetQualifiedName(x.Namespace), x);
                CurrentFile.Types.Add(x);

                foreach (FieldDeclList fieldList in x.Members.OfType<FieldDeclList>())
                {
                    foreach (FieldDecl decl in fieldList.Fields)
                    {
                        decl.SetFileInfo(this.CurrentFile);
                    }
                }

                foreach (MethodDecl method in x.Members.OfType<MethodDecl>())
                {
                    method.SetFileInfo(this.CurrentFile);
                }
            }

            public override void VisitGlobalConstantDecl(GlobalConstantDecl x)
            {
                ConstantInfo constantInfo = x.GetConstantInfo();
                QualifiedName qualifiedName = new Name(x.Name.Value).GetQualifiedName(x.Namespace);
                this.GlobalConstants.Add(qualifiedName, constantInfo);
                CurrentFile.GlobalConstants.Add(x.GetConstantInfo());
                x.SetFileInfo(CurrentFile);
            }

            /// <summary>
            /// VisitMe dispatches each constant back to VisitGlobalConstantDecl on this visitor.
            /// </summary>
            public override void VisitGlobalConstDeclList(GlobalConstDeclList x)
            {
                foreach (GlobalConstantDecl constant in x.Constants)
                    constant.VisitMe(this);
            }

            /// <summary>
            /// The base visit is not called here either, so the function body is not walked and
            /// only the declaration itself is recorded.
            /// </summary>
            public override void VisitFunctionDecl(FunctionDecl x)
            {
                this.Functions.Add(x.Name.GetQualifiedName(x.Namespace), x);
                x.SetFileInfo(this.CurrentFile);
                CurrentFile.Functions.Add(x);
            }
        }
    }
}
