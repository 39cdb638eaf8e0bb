// Replacement (stand-in) of the outside PHP.Core syntax-tree library: only what src/ calls.
using System.Collections.Generic;
using PHP.Core.Text;

namespace PHP.Core.AST
{
    public sealed class ExpressionStmt : Statement
    {
        public ExpressionStmt(Span span, Expression expression) : base(span) { Expression = expression; }

        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitExpressionStmt(this); }
    }

    /// <summary><c>{ statements }</c>.</summary>
    public sealed class BlockStmt : Statement
    {
        public BlockStmt(Span span, List<Statement> body) : base(span) { Statements = body; }

        public IList<Statement> Statements { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitBlockStmt(this); }
    }

    /// <summary><c>if</c> with its <c>elseif</c> and <c>else</c> branches, in source order.</summary>
    public sealed class IfStmt : Statement
    {
        public IfStmt(Span span, List<ConditionalStmt> conditions) : base(span) { Conditions = conditions; }

        public List<ConditionalStmt> Conditions { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitIfStmt(this); }
    }

    /// <summary>One branch of an <c>if</c>; the condition is null for <c>else</c>.</summary>
    public sealed class ConditionalStmt : LangElement
    {
        public ConditionalStmt(Span span, Expression condition, Statement statement) : base(span)
        {
            Condition = condition;
            Statement = statement;
        }

        public Expression Condition { get; }
        public Statement Statement { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitConditionalStmt(this); }
    }

    /// <summary><c>while (cond) body</c> or <c>do body while (cond)</c>.</summary>
    public sealed class WhileStmt : Statement
    {
        public enum Type { While, Do }

        public WhileStmt(Span span, Type loopType, Expression condExpr, Statement body) : base(span)
        {
            LoopType = loopType;
            CondExpr = condExpr;
            Body = body;
        }

        public Type LoopType { get; }
        public Expression CondExpr { get; }
        public Statement Body { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitWhileStmt(this); }
    }

    /// <summary><c>for (init; cond; action) body</c>; an empty clause is an empty list.</summary>
    public sealed class ForStmt : Statement
    {
        public ForStmt(Span span, List<Expression> initExList, List<Expression> condExList, List<Expression> actionExList, Statement body) : base(span)
        {
            InitExList = initExList;
            CondExList = condExList;
            ActionExList = actionExList;
            Body = body;
        }

        public List<Expression> InitExList { get; }
        public List<Expression> CondExList { get; }
        public List<Expression> ActionExList { get; }
        public Statement Body { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitForStmt(this); }
    }

    /// <summary>The key or value target of a foreach: exactly one of Variable and List is set.</summary>
    public sealed class ForeachVar
    {
        public ForeachVar(VariableUse variable) { Variable = variable; }
        public ForeachVar(ListEx list) { List = list; }

        public VariableUse Variable { get; }
        public ListEx List { get; }
    }

    /// <summary><c>foreach (enumeree as key =&gt; value) body</c>; the key is null when absent.</summary>
    public sealed class ForeachStmt : Statement
    {
        public ForeachStmt(Span span, Expression enumeree, ForeachVar keyVariable, ForeachVar valueVariable, Statement body) : base(span)
        {
            Enumeree = enumeree;
            KeyVariable = keyVariable;
            ValueVariable = valueVariable;
            Body = body;
        }

        public Expression Enumeree { get; }
        public ForeachVar KeyVariable { get; }
        public ForeachVar ValueVariable { get; }
        public Statement Body { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitForeachStmt(this); }
    }

    public sealed class SwitchStmt : Statement
    {
        public SwitchStmt(Span span, Expression switchValue, List<SwitchItem> switchItems) : base(span)
        {
            SwitchValue = switchValue;
            SwitchItems = switchItems.ToArray();
        }

        public Expression SwitchValue { get; }
        public SwitchItem[] SwitchItems { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitSwitchStmt(this); }
    }

    public abstract class SwitchItem : LangElement
    {
        protected SwitchItem(Span span, List<Statement> statements) : base(span) { Statements = statements; }

        public IList<Statement> Statements { get; }
    }

    /// <summary><c>case value: statements</c>.</summary>
    public sealed class CaseItem : SwitchItem
    {
        public CaseItem(Span span, Expression caseVal, List<Statement> statements) : base(span, statements) { CaseVal = caseVal; }

        public Expression CaseVal { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitCaseItem(this); }
    }

    /// <summary><c>default: statements</c>.</summary>
    public sealed class DefaultItem : SwitchItem
    {
        public DefaultItem(Span span, List<Statement> statements) : base(span, statements) { }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDefaultItem(this); }
    }

    /// <summary>
    /// <c>return expr</c>, <c>break n</c> or <c>continue n</c>; the expression is null when absent.
    /// </summary>
    public sealed class JumpStmt : Statement
    {
        public enum Types { Return, Break, Continue }

        public JumpStmt(Span span, Types type, Expression expression) : base(span)
        {
            Type = type;
            Expression = expression;
        }

        public Types Type { get; }
        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitJumpStmt(this); }
    }

    /// <summary><c>goto label</c>.</summary>
    public sealed class GotoStmt : Statement
    {
        public GotoStmt(Span span, Name labelName) : base(span) { LabelName = labelName; }

        public Name LabelName { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGotoStmt(this); }
    }

    /// <summary><c>label:</c>.</summary>
    public sealed class LabelStmt : Statement
    {
        public LabelStmt(Span span, Name name) : base(span) { Name = name; }

        public Name Name { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitLabelStmt(this); }
    }

    /// <summary><c>try { } catch ... finally { }</c>; Catches and FinallyItem are null when absent.</summary>
    public sealed class TryStmt : Statement
    {
        public TryStmt(Span span, List<Statement> statements, List<CatchItem> catches, FinallyItem finallyItem) : base(span)
        {
            Statements = statements;
            Catches = catches == null ? null : catches.ToArray();
            FinallyItem = finallyItem;
        }

        public IList<Statement> Statements { get; }
        public CatchItem[] Catches { get; }
        public FinallyItem FinallyItem { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitTryStmt(this); }
    }

    /// <summary><c>catch (ClassName $variable) { statements }</c>.</summary>
    public sealed class CatchItem : LangElement
    {
        public CatchItem(Span span, GenericQualifiedName className, DirectVarUse variable, List<Statement> statements) : base(span)
        {
            ClassName = className;
            Variable = variable;
            Statements = statements;
        }

        public GenericQualifiedName ClassName { get; }
        public DirectVarUse Variable { get; }
        public IList<Statement> Statements { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitCatchItem(this); }
    }

    /// <summary><c>finally { statements }</c>.</summary>
    public sealed class FinallyItem : LangElement
    {
        public FinallyItem(Span span, List<Statement> statements) : base(span) { Statements = statements; }

        public IList<Statement> Statements { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitFinallyItem(this); }
    }

    public sealed class ThrowStmt : Statement
    {
        public ThrowStmt(Span span, Expression expression) : base(span) { Expression = expression; }

        public Expression Expression { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitThrowStmt(this); }
    }

    public sealed class EchoStmt : Statement
    {
        public EchoStmt(Span span, List<Expression> parameters) : base(span) { Parameters = parameters; }

        public List<Expression> Parameters { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitEchoStmt(this); }
    }

    public sealed class UnsetStmt : Statement
    {
        public UnsetStmt(Span span, List<VariableUse> varList) : base(span) { VarList = varList; }

        public List<VariableUse> VarList { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitUnsetStmt(this); }
    }

    /// <summary><c>global $a, $b;</c>.</summary>
    public sealed class GlobalStmt : Statement
    {
        public GlobalStmt(Span span, List<SimpleVarUse> varList) : base(span) { VarList = varList; }

        public List<SimpleVarUse> VarList { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitGlobalStmt(this); }
    }

    /// <summary><c>static $a = init, $b;</c>.</summary>
    public sealed class StaticStmt : Statement
    {
        public StaticStmt(Span span, List<StaticVarDecl> stVarList) : base(span) { StVarList = stVarList; }

        public List<StaticVarDecl> StVarList { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitStaticStmt(this); }
    }

    /// <summary>One variable of a <c>static</c> statement; the initializer is null when absent.</summary>
    public sealed class StaticVarDecl : LangElement
    {
        public StaticVarDecl(Span span, DirectVarUse variable, Expression initializer) : base(span)
        {
            Variable = variable;
            Initializer = initializer;
        }

        public DirectVarUse Variable { get; }
        public Expression Initializer { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitStaticVarDecl(this); }
    }

    /// <summary><c>declare(...) statement</c>; the statement is null for <c>declare(...);</c>.</summary>
    public sealed class DeclareStmt : Statement
    {
        public DeclareStmt(Span span, Statement statement) : base(span) { Statement = statement; }

        public Statement Statement { get; }

        public override void VisitMe(TreeVisitor visitor) { visitor.VisitDeclareStmt(this); }
    }
}
