// Replacement (stand-in) of the outside PHP.Core syntax-tree library: only what src/ calls.
using System.Collections.Generic;
using System.Linq;
using PHP.Core.Text;

namespace PHP.Core.AST
{
    #region Variables and calls

    /// <summary>
    /// Base of variable uses, calls, <c>new</c> and arrays. <see cref="IsMemberOf"/> is the object
    /// the construct is a member of (<c>$o</c> in <c>$o-&gt;f</c> or <c>$o-&gt;m()</c>), or null.
    /// </summary>
    public abstract class VarLikeConstructUse : Expression
    {
        protected VarLikeConstructUse(Span span) : base(span) { }

        public Expression IsMemberOf { get; set; }
    }

    public abstract class VariableUse : VarLikeConstructUse
    {
        protected VariableUse(Span span) : base(span) { }

        public override bool AllowsPassByReference { get { return true; } }
    }

    public abstract class CompoundVarUse : VariableUse
    {
        protected CompoundVarUse(Span span) : base(span) { }
    }

    public abstract class SimpleVarUse : CompoundVarUse
    {
        protected SimpleVarUse(Span span) : base(span) { }
    }

    /// <summary><c>$x</c>, or the field <c>f</c> of <c>$o-&gt;f</c> (with IsMemberOf set).</summary>
    public sealed class DirectVarUse : SimpleVarUse
    {
        public DirectVarUse(Span span, VariableName varName) : base(span) { VarName = varName; }

        public VariableName VarName { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectVarUse(this); }
    }

    /// <summary><c>$$e</c> or <c>${e}</c>.</summary>
    public sealed class IndirectVarUse : SimpleVarUse
    {
        public IndirectVarUse(Span span, Expression varNameEx) : base(span) { VarNameEx = varNameEx; }

        public Expression VarNameEx { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectVarUse(this); }
    }

    /// <summary><c>$a[index]</c>; the index is null for <c>$a[]</c>.</summary>
    public sealed class ItemUse : CompoundVarUse
    {
        public ItemUse(Span span, VarLikeConstructUse array, Expression index) : base(span)
        {
            Array = array;
            Index = index;
        }

        public VarLikeConstructUse Array { get; }
        public Expression Index { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitItemUse(this); }
    }

    public abstract class StaticFieldUse : VariableUse
    {
        protected StaticFieldUse(Span span, TypeRef typeRef) : base(span) { TypeRef = typeRef; }

        public TypeRef TypeRef { get; }
    }

    /// <summary><c>A::$f</c>.</summary>
    public sealed class DirectStFldUse : StaticFieldUse
    {
        public DirectStFldUse(Span span, TypeRef typeRef, VariableName propertyName) : base(span, typeRef) { PropertyName = propertyName; }

        public VariableName PropertyName { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectStFldUse(this); }
    }

    /// <summary><c>A::$$e</c>.</summary>
    public sealed class IndirectStFldUse : StaticFieldUse
    {
        public IndirectStFldUse(Span span, TypeRef typeRef, Expression fieldNameExpr) : base(span, typeRef) { FieldNameExpr = fieldNameExpr; }

        public Expression FieldNameExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectStFldUse(this); }
    }

    /// <summary>The actual arguments of a call.</summary>
    public sealed class CallSignature
    {
        public CallSignature(List<ActualParam> parameters) { Parameters = parameters.ToArray(); }

        public ActualParam[] Parameters { get; }
    }

    /// <summary>One argument of a call; <c>ampersand</c> marks <c>f(&amp;$x)</c>.</summary>
    public sealed class ActualParam : LangElement
    {
        public ActualParam(Span span, Expression expression, bool ampersand) : base(span)
        {
            Expression = expression;
            Ampersand = ampersand;
        }

        public Expression Expression { get; }
        public bool Ampersand { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitActualParam(this); }
    }

    public abstract class FunctionCall : VarLikeConstructUse
    {
        protected FunctionCall(Span span, CallSignature callSignature) : base(span) { CallSignature = callSignature; }

        public CallSignature CallSignature { get; }

        public override bool AllowsPassByReference { get { return true; } }
    }

    /// <summary><c>f(...)</c>, or the method call <c>$o-&gt;m(...)</c> (with IsMemberOf set).</summary>
    public sealed class DirectFcnCall : FunctionCall
    {
        public DirectFcnCall(Span span, QualifiedName qualifiedName, CallSignature callSignature) : base(span, callSignature) { QualifiedName = qualifiedName; }

        public QualifiedName QualifiedName { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectFcnCall(this); }
    }

    /// <summary><c>$f(...)</c>.</summary>
    public sealed class IndirectFcnCall : FunctionCall
    {
        public IndirectFcnCall(Span span, Expression nameExpr, CallSignature callSignature) : base(span, callSignature) { NameExpr = nameExpr; }

        public Expression NameExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectFcnCall(this); }
    }

    public abstract class StaticMtdCall : FunctionCall
    {
        protected StaticMtdCall(Span span, TypeRef typeRef, CallSignature callSignature) : base(span, callSignature) { TypeRef = typeRef; }

        public TypeRef TypeRef { get; }

        /// <summary>The name of the class the method is called on.</summary>
        public QualifiedName ClassName { get { return TypeRef.QualifiedName; } }
    }

    /// <summary><c>A::m(...)</c>.</summary>
    public sealed class DirectStMtdCall : StaticMtdCall
    {
        public DirectStMtdCall(Span span, TypeRef typeRef, Name methodName, CallSignature callSignature) : base(span, typeRef, callSignature) { MethodName = methodName; }

        public Name MethodName { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectStMtdCall(this); }
    }

    /// <summary><c>A::$m(...)</c>.</summary>
    public sealed class IndirectStMtdCall : StaticMtdCall
    {
        public IndirectStMtdCall(Span span, TypeRef typeRef, Expression methodNameVar, CallSignature callSignature) : base(span, typeRef, callSignature) { MethodNameVar = methodNameVar; }

        public Expression MethodNameVar { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectStMtdCall(this); }
    }

    /// <summary><c>new A(...)</c>.</summary>
    public sealed class NewEx : VarLikeConstructUse
    {
        public NewEx(Span span, TypeRef classNameRef, CallSignature callSignature) : base(span)
        {
            ClassNameRef = classNameRef;
            CallSignature = callSignature;
        }

        public TypeRef ClassNameRef { get; }
        public CallSignature CallSignature { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitNewEx(this); }
    }

    /// <summary><c>array(...)</c> or <c>[...]</c>.</summary>
    public sealed class ArrayEx : VarLikeConstructUse
    {
        public ArrayEx(Span span, List<Item> items) : base(span) { Items = items.ToArray(); }

        public Item[] Items { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitArrayEx(this); }
    }

    /// <summary>An array item; the index (key) is null when not written.</summary>
    public abstract class Item
    {
        protected Item(Expression index) { Index = index; }

        public Expression Index { get; }
    }

    /// <summary><c>index =&gt; value</c>.</summary>
    public sealed class ValueItem : Item
    {
        public ValueItem(Expression index, Expression valueExpr) : base(index) { ValueExpr = valueExpr; }

        public Expression ValueExpr { get; }
    }

    /// <summary><c>index =&gt; &amp;$var</c>.</summary>
    public sealed class RefItem : Item
    {
        public RefItem(Expression index, VariableUse refToGet) : base(index) { RefToGet = refToGet; }

        public VariableUse RefToGet { get; }
    }

    #endregion

    #region Assignments and operators

    /// <summary>
    /// <c>list(a, b, ...) = rvalue</c>; an entry is null for an empty slot or a nested ListEx, and
    /// the rvalue is null for a nested list.
    /// </summary>
    public sealed class ListEx : Expression
    {
        public ListEx(Span span, List<Expression> lValues, Expression rValue) : base(span)
        {
            LValues = lValues;
            RValue = rValue;
        }

        public List<Expression> LValues { get; }
        public Expression RValue { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitListEx(this); }
    }

    public abstract class AssignEx : Expression
    {
        protected AssignEx(Span span, VariableUse lValue) : base(span) { LValue = lValue; }

        public VariableUse LValue { get; }
    }

    /// <summary><c>lvalue = rvalue</c>, or a compound assignment such as <c>+=</c>.</summary>
    public sealed class ValueAssignEx : AssignEx
    {
        private readonly Operations operation;

        public ValueAssignEx(Span span, Operations operation, VariableUse lValue, Expression rValue) : base(span, lValue)
        {
            this.operation = operation;
            RValue = rValue;
        }

        public Expression RValue { get; }
        public override Operations Operation { get { return operation; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitValueAssignEx(this); }
    }

    /// <summary><c>lvalue = &amp;rvalue</c>.</summary>
    public sealed class RefAssignEx : AssignEx
    {
        public RefAssignEx(Span span, VariableUse lValue, Expression rValue) : base(span, lValue) { RValue = rValue; }

        public Expression RValue { get; }
        public override Operations Operation { get { return Operations.AssignRef; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitRefAssignEx(this); }
    }

    public sealed class BinaryEx : Expression
    {
        private readonly Operations operation;

        public BinaryEx(Span span, Operations operation, Expression leftExpr, Expression rightExpr) : base(span)
        {
            this.operation = operation;
            LeftExpr = leftExpr;
            RightExpr = rightExpr;
        }

        public Expression LeftExpr { get; }
        public Expression RightExpr { get; }
        public override Operations Operation { get { return operation; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitBinaryEx(this); }
    }

    public sealed class UnaryEx : Expression
    {
        private readonly Operations operation;

        public UnaryEx(Span span, Operations operation, Expression expr) : base(span)
        {
            this.operation = operation;
            Expr = expr;
        }

        public Expression Expr { get; }
        public override Operations Operation { get { return operation; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitUnaryEx(this); }
    }

    /// <summary>
    /// <c>++$x</c>, <c>$x--</c>, ...; the operation is Add for an increment and Sub for a decrement.
    /// </summary>
    public sealed class IncDecEx : Expression
    {
        private readonly bool inc;

        public IncDecEx(Span span, bool inc, bool post, VariableUse variable) : base(span)
        {
            this.inc = inc;
            Post = post;
            Variable = variable;
        }

        public VariableUse Variable { get; }
        public bool Post { get; }
        public override Operations Operation { get { return inc ? Operations.Add : Operations.Sub; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIncDecEx(this); }
    }

    /// <summary>A string built of parts, such as <c>"a $b c"</c>.</summary>
    public sealed class ConcatEx : Expression
    {
        public ConcatEx(Span span, List<Expression> expressions) : base(span) { Expressions = expressions; }

        public List<Expression> Expressions { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitConcatEx(this); }
    }

    /// <summary><c>cond ? true : false</c>; the true part is null for <c>?:</c>.</summary>
    public sealed class ConditionalEx : Expression
    {
        public ConditionalEx(Span span, Expression condExpr, Expression trueExpr, Expression falseExpr) : base(span)
        {
            CondExpr = condExpr;
            TrueExpr = trueExpr;
            FalseExpr = falseExpr;
        }

        public Expression CondExpr { get; }
        public Expression TrueExpr { get; }
        public Expression FalseExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitConditionalEx(this); }
    }

    public sealed class InstanceOfEx : Expression
    {
        public InstanceOfEx(Span span, Expression expression, TypeRef classNameRef) : base(span)
        {
            Expression = expression;
            ClassNameRef = classNameRef;
        }

        public Expression Expression { get; }
        public TypeRef ClassNameRef { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitInstanceOfEx(this); }
    }

    /// <summary>The type object of a class reference.</summary>
    public sealed class TypeOfEx : Expression
    {
        public TypeOfEx(Span span, TypeRef classNameRef) : base(span) { ClassNameRef = classNameRef; }

        public TypeRef ClassNameRef { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitTypeOfEx(this); }
    }

    public sealed class IssetEx : Expression
    {
        public IssetEx(Span span, List<VariableUse> varList) : base(span) { VarList = varList; }

        public List<VariableUse> VarList { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIssetEx(this); }
    }

    public sealed class EmptyEx : Expression
    {
        public EmptyEx(Span span, Expression expression) : base(span) { Expression = expression; }

        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitEmptyEx(this); }
    }

    /// <summary><c>exit</c> / <c>die</c>, with an optional result.</summary>
    public sealed class ExitEx : Expression
    {
        public ExitEx(Span span, Expression resulExpr) : base(span) { ResulExpr = resulExpr; }

        public Expression ResulExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitExitEx(this); }
    }

    public sealed class EvalEx : Expression
    {
        public EvalEx(Span span, Expression code) : base(span) { Code = code; }

        public Expression Code { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitEvalEx(this); }
    }

    /// <summary><c>include</c>, <c>require</c> and their <c>_once</c> forms.</summary>
    public sealed class IncludingEx : Expression
    {
        public IncludingEx(Span span, Expression target) : base(span) { Target = target; }

        public Expression Target { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIncludingEx(this); }
    }

    /// <summary>A backtick shell command.</summary>
    public sealed class ShellEx : Expression
    {
        public ShellEx(Span span, Expression command) : base(span) { Command = command; }

        public Expression Command { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitShellEx(this); }
    }

    /// <summary><c>"abc"[key]</c>.</summary>
    public sealed class StringLiteralDereferenceEx : Expression
    {
        public StringLiteralDereferenceEx(Span span, Expression stringExpr, Expression keyExpr) : base(span)
        {
            StringExpr = stringExpr;
            KeyExpr = keyExpr;
        }

        public Expression StringExpr { get; }
        public Expression KeyExpr { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitStringLiteralDereferenceEx(this); }
    }

    /// <summary><c>function (params) use (useParams) { body }</c>; useParams is null without <c>use</c>.</summary>
    public sealed class LambdaFunctionExpr : Expression
    {
        public LambdaFunctionExpr(Span span, Signature signature, List<FormalParam> useParams, List<Statement> body) : base(span)
        {
            Signature = signature;
            UseParams = useParams;
            Body = body;
        }

        public Signature Signature { get; }
        public List<FormalParam> UseParams { get; }
        public IList<Statement> Body { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitLambdaFunctionExpr(this); }
    }

    #endregion

    #region Constants and literals

    public abstract class ConstantUse : Expression
    {
        protected ConstantUse(Span span) : base(span) { }
    }

    /// <summary><c>FOO</c>.</summary>
    public sealed class GlobalConstUse : ConstantUse
    {
        public GlobalConstUse(Span span, QualifiedName name) : base(span) { Name = name; }

        public QualifiedName Name { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGlobalConstUse(this); }
    }

    /// <summary><c>A::FOO</c>.</summary>
    public class ClassConstUse : ConstantUse
    {
        public ClassConstUse(Span span, TypeRef typeRef, VariableName name) : base(span)
        {
            TypeRef = typeRef;
            Name = name;
        }

        public TypeRef TypeRef { get; }
        public VariableName Name { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitClassConstUse(this); }
    }

    /// <summary><c>A::class</c>; visited as a ClassConstUse.</summary>
    public sealed class PseudoClassConstUse : ClassConstUse
    {
        public PseudoClassConstUse(Span span, TypeRef typeRef) : base(span, typeRef, new VariableName("class")) { }
    }

    /// <summary><c>__LINE__</c>, <c>__FILE__</c>, ...</summary>
    public sealed class PseudoConstUse : Expression
    {
        public enum Types { LineConstant, FileConstant, DirConstant, ClassConstant, FunctionConstant, MethodConstant, NamespaceConstant }

        public PseudoConstUse(Span span, Types type) : base(span) { Type = type; }

        public Types Type { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitPseudoConstUse(this); }
    }

    /// <summary>A literal; <see cref="ValueObj"/> is its boxed .NET value (null for NULL).</summary>
    public abstract class Literal : Expression
    {
        protected Literal(Span span) : base(span) { }

        public abstract object ValueObj { get; }
    }

    public sealed class IntLiteral : Literal
    {
        public IntLiteral(Span span, int value) : base(span) { Value = value; }

        public int Value { get; }
        public override object ValueObj { get { return Value; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIntLiteral(this); }
    }

    public sealed class LongIntLiteral : Literal
    {
        public LongIntLiteral(Span span, long value) : base(span) { Value = value; }

        public long Value { get; }
        public override object ValueObj { get { return Value; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitLongIntLiteral(this); }
    }

    public sealed class DoubleLiteral : Literal
    {
        public DoubleLiteral(Span span, double value) : base(span) { Value = value; }

        public double Value { get; }
        public override object ValueObj { get { return Value; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDoubleLiteral(this); }
    }

    public sealed class StringLiteral : Literal
    {
        public StringLiteral(Span span, string value) : base(span) { Value = value; }

        public string Value { get; }
        public override object ValueObj { get { return Value; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitStringLiteral(this); }
    }

    public sealed class BinaryStringLiteral : Literal
    {
        public BinaryStringLiteral(Span span, byte[] value) : base(span) { Value = value; }

        public byte[] Value { get; }
        public override object ValueObj { get { return Value; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitBinaryStringLiteral(this); }
    }

    public sealed class BoolLiteral : Literal
    {
        public BoolLiteral(Span span, bool value) : base(span) { Value = value; }

        public bool Value { get; }
        public override object ValueObj { get { return Value; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitBoolLiteral(this); }
    }

    public sealed class NullLiteral : Literal
    {
        public NullLiteral(Span span) : base(span) { }

        public override object ValueObj { get { return null; } }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitNullLiteral(this); }
    }

    #endregion

    #region Type references

    /// <summary>A reference to a class. Two references to the same class name are equal.</summary>
    public abstract class TypeRef : LangElement
    {
        public static readonly List<TypeRef> EmptyList = new List<TypeRef>();

        protected TypeRef(Span span) : base(span) { }

        public virtual QualifiedName QualifiedName { get { return default(QualifiedName); } }
        public GenericQualifiedName GenericQualifiedName { get { return new GenericQualifiedName(QualifiedName); } }
    }

    /// <summary>A class named in the source: <c>A</c>, <c>self</c>, <c>static</c>.</summary>
    public sealed class DirectTypeRef : TypeRef
    {
        public DirectTypeRef(Span span, QualifiedName className, List<TypeRef> genericParams) : base(span)
        {
            ClassName = className;
            GenericParams = genericParams ?? EmptyList;
        }

        public QualifiedName ClassName { get; }
        public List<TypeRef> GenericParams { get; }
        public override QualifiedName QualifiedName { get { return ClassName; } }

        public override bool Equals(object obj)
        {
            var other = obj as DirectTypeRef;
            return other != null && ClassName.Equals(other.ClassName) && GenericParams.SequenceEqual(other.GenericParams);
        }

        public override int GetHashCode() { return ClassName.GetHashCode(); }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDirectTypeRef(this); }
    }

    /// <summary>A class given by an expression: <c>new $c</c>.</summary>
    public sealed class IndirectTypeRef : TypeRef
    {
        public IndirectTypeRef(Span span, VariableUse classNameVar) : base(span) { ClassNameVar = classNameVar; }

        public VariableUse ClassNameVar { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIndirectTypeRef(this); }
    }

    #endregion
}
