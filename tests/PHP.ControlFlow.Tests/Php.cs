/*
 * Builds PHP syntax trees by hand over a fixed source text and gives every node a span that points
 * into that text. A single cursor moves through Code. Leaf builders find their text after it,
 * composite builders derive spans from children already built and search backward for keywords,
 * and block, call and declaration builders push it past closing braces or parentheses. C#
 * evaluates arguments left to right, so nesting builder calls in the order the code reads keeps
 * the cursor in step. Building out of order makes Find pick a later occurrence or throw. All nodes
 * share Unit, the source unit made from Code with the given aliases and namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;

namespace PHP.ControlFlow.Tests
{
    /// <summary>
    /// Test helper that does a caller's part: it holds the text of a small PHP file and builds its
    /// tree with the stubs/PHP.Core constructors, as a parser would. Leaves are found in the text
    /// from left to right (build nodes in source order, as nested calls do); a composite node spans
    /// its children, widened back to its keyword.
    /// </summary>
    internal sealed class Php
    {
        public readonly string Code;
        public readonly SourceUnit Unit;
        /// <summary>
        /// Offset in Code where the next Find starts; it points just past the last text consumed.
        /// </summary>
        private int cursor;

        public Php(string code, Dictionary<string, QualifiedName> aliases = null, QualifiedName? ns = null)
        {
            Code = code;
            Unit = new SourceUnit(code, aliases, ns);
        }

        /// <summary>The next occurrence of <paramref name="text"/> after the last one found.</summary>
        public Span Find(string text)
        {
            // Ordinal search from the cursor: in "$b = 1; ... return $b;" the first V("b") gets
            // the first "$b" and the next call gets the one after it. When nothing is left, it
            // throws and names the cursor position.
            int at = Code.IndexOf(text, cursor, StringComparison.Ordinal);
            if (at < 0) throw new ArgumentException("not in the code after " + cursor + ": " + text);
            cursor = at + text.Length;
            return new Span(at, text.Length);
        }

        /// <summary>From <paramref name="keyword"/> before <paramref name="first"/> to the end of <paramref name="last"/>.</summary>
        public Span Over(string keyword, LangElement first, LangElement last)
        {
            // With a keyword, the start is the last occurrence of that keyword at or before the
            // first child, e.g. "return" in "return $b"; without one, the span starts at the first
            // child. The end is always the end of the last child.
            int start = keyword == null ? first.Span.Start : Code.LastIndexOf(keyword, first.Span.Start, StringComparison.Ordinal);
            return new Span(start, last.Span.Start + last.Span.Length - start);
        }

        /// <summary>A statement: <see cref="Over"/> and the ';' or ')' that closes it.</summary>
        public Span Around(string keyword, LangElement first, LangElement last)
        {
            var span = Over(keyword, first, last);
            int end = span.Start + span.Length;
            // Example: an expression "$b = 1" of length 6 followed by ';' gives a statement span
            // of length 7. The bounds check covers a span that ends at the end of the text.
            return end < Code.Length && (Code[end] == ';' || Code[end] == ')') ? new Span(span.Start, span.Length + 1) : span;
        }

        /// <summary>From <paramref name="start"/> to the brace that closes the first '{' after it.</summary>
        private Span Closed(int start)
        {
            // Depth counting starts at the first '{' at or after start, so nested blocks are
            // passed over: in "{ if (x) { } }" the inner pair takes depth to 2 and back to 1, and
            // the outer '}' ends the span.
            int i = Code.IndexOf('{', start), depth = 0;
            for (; i < Code.Length; i++)
            {
                if (Code[i] == '{') depth++;
                if (Code[i] == '}' && --depth == 0) break;
            }
            // Later searches resume after the closing brace; Max stops a declaration that was
            // found from the start of the text from pulling the cursor back.
            cursor = Math.Max(cursor, i + 1);
            return new Span(start, i + 1 - start);
        }

        /// <summary>The end of the call's ')' that follows the arguments.</summary>
        private Span CallSpan(int start)
        {
            // The closing ')' is the first one after the cursor, so arguments must be built before
            // this; an argument that is itself a call has already consumed its own ')'.
            cursor = Code.IndexOf(')', cursor) + 1;
            return new Span(start, cursor - start);
        }

        // expressions

        public DirectVarUse V(string name) { return new DirectVarUse(Find("$" + name), new VariableName(name)); }
        public IntLiteral I(int value) { return new IntLiteral(Find(value.ToString()), value); }
        public DoubleLiteral D(string text) { return new DoubleLiteral(Find(text), double.Parse(text, System.Globalization.CultureInfo.InvariantCulture)); }
        public StringLiteral S(string value) { return new StringLiteral(Find("'" + value + "'"), value); }
        public BoolLiteral B(bool value) { return new BoolLiteral(Find(value ? "true" : "false"), value); }
        public NullLiteral Null() { return new NullLiteral(Find("null")); }
        public GlobalConstUse Const(string name) { return new GlobalConstUse(Find(name), new QualifiedName(new Name(name))); }

        public ValueAssignEx Set(VariableUse l, Expression r) { return new ValueAssignEx(Over(null, l, r), Operations.AssignValue, l, r); }
        public ValueAssignEx Set(Operations op, VariableUse l, Expression r) { return new ValueAssignEx(Over(null, l, r), op, l, r); }
        public RefAssignEx Ref(VariableUse l, Expression r) { return new RefAssignEx(Over(null, l, r), l, r); }
        public BinaryEx Bin(Operations op, Expression l, Expression r) { return new BinaryEx(Over(null, l, r), op, l, r); }
        public UnaryEx Unary(Operations op, string sign, Expression e) { return new UnaryEx(Over(sign, e, e), op, e); }
        /// <summary>
        /// The span covers the variable and the two characters after it, where a postfix operator
        /// sits.
        /// </summary>
        public IncDecEx Inc(VariableUse v) { return new IncDecEx(new Span(v.Span.Start, v.Span.Length + 2), true, true, v); }
        public ConcatEx Concat(params Expression[] parts) { return new ConcatEx(Over(null, parts[0], parts[parts.Length - 1]), parts.ToList()); }
        public InstanceOfEx InstanceOf(Expression e, string cls) { var t = Type(cls); return new InstanceOfEx(Over(null, e, t), e, t); }
        public DirectTypeRef Type(string cls) { return new DirectTypeRef(Find(cls), Name(cls), new List<TypeRef>()); }

        public DirectFcnCall Call(string name, params Expression[] args)
        {
            // Arguments are already built, so the name is searched backward from the first one;
            // with no arguments it is found forward, and the cursor moves past "name(".
            int start = args.Length == 0 ? Find(name + "(").Start : Code.LastIndexOf(name + "(", args[0].Span.Start, StringComparison.Ordinal);
            return new DirectFcnCall(CallSpan(start), Name(name), Sig(args));
        }

        public DirectFcnCall Method(VarLikeConstructUse obj, string name, params Expression[] args)
        {
            // With no arguments, this Find only moves the cursor past "name(" so that CallSpan
            // stops at this call's ')'; the call's span starts at the object.
            if (args.Length == 0) Find(name + "(");
            return new DirectFcnCall(CallSpan(obj.Span.Start), new QualifiedName(new Name(name)), Sig(args)) { IsMemberOf = obj };
        }

        public DirectVarUse Field(VarLikeConstructUse obj, string name)
        {
            var at = Find("->" + name);
            // The field span runs from the object's start to the end of "->name", so the object
            // must be built first.
            return new DirectVarUse(new Span(obj.Span.Start, at.Start + at.Length - obj.Span.Start), new VariableName(name)) { IsMemberOf = obj };
        }

        /// <summary>Build the class reference first: <c>New(Type("A"), args)</c>.</summary>
        public NewEx New(DirectTypeRef type, params Expression[] args)
        {
            // "new" is searched backward from the type, so the type must already be built, as the
            // summary says.
            int start = Code.LastIndexOf("new", type.Span.Start, StringComparison.Ordinal);
            return new NewEx(CallSpan(start), type, Sig(args));
        }

        private static CallSignature Sig(Expression[] args)
        {
            // Each argument's own span becomes the parameter's span, and false is passed as the
            // third value.
            return new CallSignature(args.Select(a => new ActualParam(a.Span, a, false)).ToList());
        }

        public static QualifiedName Name(string name)
        {
            // Leading backslashes are dropped before splitting, and the third argument records
            // whether the name started with one: "\\Closure" gives parts {"Closure"} with true,
            // and "X\\Y" gives {"X","Y"} with false.
            var parts = name.TrimStart('\\').Split('\\');
            return new QualifiedName(parts, true, name.StartsWith("\\"));
        }

        // statements

        public ExpressionStmt Stmt(Expression e) { return new ExpressionStmt(Around(null, e, e), e); }
        public EchoStmt Echo(params Expression[] e) { return new EchoStmt(Around("echo", e[0], e[e.Length - 1]), e.ToList()); }
        /// <summary>
        /// A bare return is found as the literal "return;"; with an expression, the span runs from
        /// "return" through the ';'.
        /// </summary>
        public JumpStmt Return(Expression e = null) { return e == null ? new JumpStmt(Find("return;"), JumpStmt.Types.Return, null) : new JumpStmt(Around("return", e, e), JumpStmt.Types.Return, e); }
        public BlockStmt Block(params Statement[] body)
        {
            // With statements, the opening brace is the last '{' before the first statement; an
            // empty block takes the first '{' after the cursor.
            int open = body.Length > 0 ? Code.LastIndexOf('{', body[0].Span.Start) : Code.IndexOf('{', cursor);
            return new BlockStmt(Closed(open), body.ToList());
        }

        public IfStmt If(Expression cond, Statement then, Statement otherwise = null)
        {
            // The first branch spans from "if" through its body and the else branch from "else"
            // through its own; the whole statement runs from "if" to the end of the last branch.
            var list = new List<ConditionalStmt> { new ConditionalStmt(Around("if", cond, then), cond, then) };
            if (otherwise != null) list.Add(new ConditionalStmt(Around("else", otherwise, otherwise), null, otherwise));
            return new IfStmt(Around("if", cond, otherwise ?? then), list);
        }

        public WhileStmt While(Expression cond, Statement body) { return new WhileStmt(Around("while", cond, body), WhileStmt.Type.While, cond, body); }

        // declarations

        public FormalParam P(string name, object typeHint = null, Expression init = null, bool byRef = false)
        {
            // The parameter's span is just "$name"; the type hint, default and by-ref flag are
            // passed through unchanged.
            return new FormalParam(Find("$" + name), name, typeHint, byRef, init, null);
        }

        public FunctionDecl Function(string name, FormalParam[] ps, params Statement[] body)
        {
            return Function(name, null, ps, body);
        }

        public FunctionDecl Function(string name, string doc, FormalParam[] ps, params Statement[] body)
        {
            // The declaration is found from the start of the text, not from the cursor, so
            // "function name(" must first occur there. The parameters and body are already built
            // as arguments, and Closed's Max keeps the cursor past them.
            var span = Closed(Code.IndexOf("function " + name + "(", StringComparison.Ordinal));
            return new FunctionDecl(span, Unit, new Name(name), null, new Signature(false, ps.ToList()), body.ToList(), doc == null ? null : new PHPDocBlock(doc));
        }

        public MethodDecl MethodDecl(string name, string doc, FormalParam[] ps, params Statement[] body)
        {
            var span = Closed(Code.IndexOf("function " + name + "(", StringComparison.Ordinal));
            return new MethodDecl(span, PhpMemberAttributes.Public, new Name(name), new Signature(false, ps.ToList()), body.ToList(), doc == null ? null : new PHPDocBlock(doc));
        }

        public TypeDecl Class(string name, params TypeMemberDecl[] members)
        {
            // The class is found as "class name " with a trailing space, searched from the start
            // of the text.
            var span = Closed(Code.IndexOf("class " + name + " ", StringComparison.Ordinal));
            return new TypeDecl(span, Unit, PhpMemberAttributes.None, new Name(name), null, null, new List<GenericQualifiedName>(), members.ToList());
        }

        public GlobalCode File(params Statement[] statements)
        {
            // The global code spans the whole text and shares Unit with every node built here.
            return new GlobalCode(new Span(0, Code.Length), Unit, statements.ToList());
        }
    }
}
