// Replacement (stand-in) of the outside PHP.Core syntax-tree library: only what src/ calls.
using System.Collections.Generic;
using PHP.Core.Text;

namespace PHP.Core.AST
{
    /// <summary>The tree of one PHP file.</summary>
    public sealed class GlobalCode : LangElement
    {
        public GlobalCode(Span span, SourceUnit sourceUnit, List<Statement> statements) : base(span)
        {
            SourceUnit = sourceUnit;
            Statements = statements;
        }

        public SourceUnit SourceUnit { get; }
        public IList<Statement> Statements { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGlobalCode(this); }
    }

    /// <summary><c>namespace A\B { statements }</c>; the name's parts are all in Namespaces.</summary>
    public sealed class NamespaceDecl : Statement
    {
        public NamespaceDecl(Span span, QualifiedName qualifiedName, List<Statement> statements) : base(span)
        {
            QualifiedName = qualifiedName;
            Statements = statements;
        }

        public QualifiedName QualifiedName { get; }
        public IList<Statement> Statements { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitNamespaceDecl(this); }
    }

    /// <summary>The formal parameters of a routine; <c>aliasReturn</c> marks <c>function &amp;f()</c>.</summary>
    public sealed class Signature
    {
        public Signature(bool aliasReturn, List<FormalParam> formalParams)
        {
            AliasReturn = aliasReturn;
            FormalParams = formalParams.ToArray();
        }

        public bool AliasReturn { get; }
        public FormalParam[] FormalParams { get; }
    }

    /// <summary>
    /// One formal parameter. The type hint is a boxed GenericQualifiedName or QualifiedName for a
    /// class hint; the initial value is null for a mandatory parameter.
    /// </summary>
    public sealed class FormalParam : LangElement
    {
        /// <param name="attributes">Parameter attributes; not kept, nothing reads them.</param>
        public FormalParam(Span span, string name, object typeHint, bool passedByRef, Expression initValue, object attributes) : base(span)
        {
            Name = new VariableName(name);
            TypeHint = typeHint;
            PassedByRef = passedByRef;
            InitValue = initValue;
        }

        public VariableName Name { get; }
        public object TypeHint { get; }
        public bool PassedByRef { get; }
        public Expression InitValue { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFormalParam(this); }
    }

    /// <summary><c>function name(signature) { body }</c>; the namespace is null in global space.</summary>
    public sealed class FunctionDecl : Statement
    {
        public FunctionDecl(Span span, SourceUnit sourceUnit, Name name, NamespaceDecl ns, Signature signature, List<Statement> body, PHPDocBlock phpDoc) : base(span)
        {
            SourceUnit = sourceUnit;
            Name = name;
            Namespace = ns;
            Signature = signature;
            Body = body;
            PHPDoc = phpDoc;
        }

        public SourceUnit SourceUnit { get; }
        public Name Name { get; }
        public NamespaceDecl Namespace { get; }
        public Signature Signature { get; }
        public IList<Statement> Body { get; }
        public PHPDocBlock PHPDoc { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFunctionDecl(this); }
    }

    /// <summary>A class or interface declaration; the namespace is null in global space.</summary>
    public sealed class TypeDecl : Statement
    {
        public TypeDecl(Span span, SourceUnit sourceUnit, PhpMemberAttributes memberAttributes, Name name, NamespaceDecl ns,
            GenericQualifiedName? baseClassName, List<GenericQualifiedName> implementsList, List<TypeMemberDecl> members) : base(span)
        {
            SourceUnit = sourceUnit;
            MemberAttributes = memberAttributes;
            Name = name;
            Namespace = ns;
            BaseClassName = baseClassName;
            ImplementsList = implementsList;
            Members = members;
        }

        public SourceUnit SourceUnit { get; }
        public PhpMemberAttributes MemberAttributes { get; }
        public Name Name { get; }
        public NamespaceDecl Namespace { get; }
        public GenericQualifiedName? BaseClassName { get; }
        public List<GenericQualifiedName> ImplementsList { get; }
        public List<TypeMemberDecl> Members { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitTypeDecl(this); }
    }

    /// <summary>A member of a class: a method, a list of fields or a list of class constants.</summary>
    public abstract class TypeMemberDecl : LangElement
    {
        protected TypeMemberDecl(Span span, PhpMemberAttributes modifiers) : base(span) { Modifiers = modifiers; }

        public PhpMemberAttributes Modifiers { get; }
    }

    public sealed class MethodDecl : TypeMemberDecl
    {
        public MethodDecl(Span span, PhpMemberAttributes modifiers, Name name, Signature signature, List<Statement> body, PHPDocBlock phpDoc) : base(span, modifiers)
        {
            Name = name;
            Signature = signature;
            Body = body;
            PHPDoc = phpDoc;
        }

        public Name Name { get; }
        public Signature Signature { get; }
        public IList<Statement> Body { get; }
        public PHPDocBlock PHPDoc { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitMethodDecl(this); }
    }

    /// <summary><c>public $a = 1, $b;</c> with its doc comment.</summary>
    public sealed class FieldDeclList : TypeMemberDecl
    {
        public FieldDeclList(Span span, PhpMemberAttributes modifiers, List<FieldDecl> fields, PHPDocBlock phpDoc) : base(span, modifiers)
        {
            Fields = fields;
            PHPDoc = phpDoc;
        }

        public List<FieldDecl> Fields { get; }
        public PHPDocBlock PHPDoc { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFieldDeclList(this); }
    }

    /// <summary>One field; the initializer is null when absent.</summary>
    public sealed class FieldDecl : LangElement
    {
        public FieldDecl(Span span, VariableName name, Expression initializer) : base(span)
        {
            Name = name;
            Initializer = initializer;
        }

        public VariableName Name { get; }
        public Expression Initializer { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFieldDecl(this); }
    }

    /// <summary><c>const A = 1, B = 2;</c> inside a class.</summary>
    public sealed class ClassConstDeclList : TypeMemberDecl
    {
        public ClassConstDeclList(Span span, PhpMemberAttributes modifiers, List<ClassConstantDecl> constants) : base(span, modifiers)
        {
            Constants = constants;
        }

        public List<ClassConstantDecl> Constants { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitClassConstDeclList(this); }
    }

        public abstract class ConstantDecl : LangElement
    {
        protected ConstantDecl(Span span, VariableName name, Expression initializer) : base(span)
        {
            Name = name;
            Initializer = initializer;
        }

        public VariableName Name { get; }
        public Expression Initializer { get; }
    }

    /// <summary>One constant of <c>const A = 1, B = 2;</c>; the namespace is null in global space.</summary>
    public sealed class GlobalConstantDecl : ConstantDecl
    {
        public GlobalConstantDecl(Span span, VariableName name, NamespaceDecl ns, Expression initializer) : base(span, name, initializer)
        {
            Namespace = ns;
        }

        public NamespaceDecl Namespace { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGlobalConstantDecl(this); }
    }

    /// <summary>One constant of a class constant list.</summary>
    public sealed class ClassConstantDecl : ConstantDecl
    {
        public ClassConstantDecl(Span span, VariableName name, Expression initializer) : base(span, name, initializer) { }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitClassConstantDecl(this); }
    }

    /// <summary><c>const A = 1, B = 2;</c> at file or namespace level.</summary>
    public sealed class GlobalConstDeclList : Statement
    {
        public GlobalConstDeclList(Span span, List<GlobalConstantDecl> constants) : base(span) { Constants = constants; }

        public List<GlobalConstantDecl> Constants { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGlobalConstDeclList(this); }
    }
}
