/*
 * Checks the types inferred by the type-analysis driver and by the graph-less analysis, on PHP
 * syntax trees built by hand. Analyze registers and analyses a file, then returns the routine
 * context attached to the function under test. T and Returns render an expression's type or the
 * inferred return type with that context's TypeInfoContext. Several tests wrap expressions in a
 * recording delegate, so their types can be compared in construction order. One test inserts a
 * statement with Reanalyze and then undoes it; others check points-to sets for references and
 * closures.
 */
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Analyses.TypeAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;
using Xunit;

namespace PHP.ControlFlow.Tests
{
    /// <summary>Type inference (J4), re-analysis (J5), points-to (J10) and the graph-less type analysis (J11).</summary>
    public class TypeAnalysisTests
    {
        /// <summary>
        /// f must be one of the file's statements, because its routine context is set while the
        /// file is analysed and is read only afterwards.
        /// </summary>
        private static RoutineContext Analyze(Php php, FunctionDecl f, params Statement[] file)
        {
            var driver = AnalysisDriver.CreateTypeAnalysisDriver();
            driver.AnalyzeFile(driver.CodeTables.UpdateAST("a.php", php.File(file)));
            return f.GetRoutineContext();
        }

        /// <summary>
        /// Type of one expression, rendered with the context's TypeInfoContext.
        /// </summary>
        private static string T(Expression e, RoutineContext ctx) { return e.GetTypeInfo().ToUserString(ctx.TypeInfoContext); }

        /// <summary>
        /// Inferred return type of the routine, rendered the same way.
        /// </summary>
        private static string Returns(RoutineContext ctx) { return ctx.RoutineTypesInfo.InferredReturnType.ToUserString(ctx.TypeInfoContext); }

        [Fact]
        public void TypeDriverInfersTypesOfExpressionsAndTheReturn()
        {
            // f comes first: the function and the method it calls are analysed when f needs them
            var php = new Php("<?php function f() { $a = new A(); $b = $a->m(); $c = g(); $e = 'a' . $c; $h = 1 < 2; $i = 1.5; $j = true; return $e; } " +
                "function g() { return 'x'; } class A { function m() { return 1; } }");
            var seen = new List<Expression>();
            // Records each wrapped expression as it is built. C# evaluates arguments first, so an
            // inner expression is recorded before the expression that contains it.
            System.Func<Expression, Expression> k = e => { seen.Add(e); return e; };
            var f = php.Function("f", new FormalParam[0],
                php.Stmt(php.Set(php.V("a"), k(php.New(php.Type("A"))))),
                php.Stmt(php.Set(php.V("b"), k(php.Method(php.V("a"), "m")))),
                php.Stmt(php.Set(php.V("c"), k(php.Call("g")))),
                php.Stmt(php.Set(php.V("e"), k(php.Concat(php.S("a"), k(php.V("c")))))),
                php.Stmt(php.Set(php.V("h"), k(php.Bin(Operations.LessThan, php.I(1), php.I(2))))),
                php.Stmt(php.Set(php.V("i"), k(php.D("1.5")))),
                php.Stmt(php.Set(php.V("j"), k(php.B(true)))),
                php.Return(k(php.V("e"))));
            var g = php.Function("g", new FormalParam[0], php.Return(php.S("x")));
            var a = php.Class("A", php.MethodDecl("m", null, new FormalParam[0], php.Return(php.I(1))));
            // f is placed before g and A in the file.
            var ctx = Analyze(php, f, f, g, a);
            // Order traced from the recording: new A, $a->m(), g(), the inner $c, the
            // concatenation, 1 < 2, 1.5, true, and the returned $e.
            Assert.Equal(new[] { "A", "Integer", "String", "String", "String", "LongInt|Boolean", "Double", "True", "String" },
                seen.Select(e => T(e, ctx)));
            Assert.Equal("String", Returns(ctx));
        }

        [Fact]
        public void ParametersTakeTheirTypesFromPhpDocAndHints()
        {
            var php = new Php("<?php class A { } function f($x, A $a, A $o = null) { g(); return $o; }");
            var a = php.Class("A");
            // The third parameter is built directly, hinted A, with a null default.
            var ps = new[] { php.P("x"), php.P("a", Php.Name("A")), new FormalParam(php.Find("$o"), "o", Php.Name("A"), false, php.Null(), null) };
            // The doc block gives $x the type int and the function the return type string.
            var f = php.Function("f", "/**\n * @param int $x\n * @return string\n */", ps, php.Stmt(php.Call("g")), php.Return(php.V("o")));
            var ctx = Analyze(php, f, a, f);
            var info = ctx.RoutineTypesInfo;
            Assert.Equal(new[] { "Integer", "A", "A" }, Enumerable.Range(0, 3).Select(i => info.GetParamTypeInfo(i, ctx.TypeInfoContext).ToUserString(ctx.TypeInfoContext)));
            Assert.Equal("String|Null", info.ReturnTypeHint.ToUserString(ctx.TypeInfoContext));
            // the optional parameter is no static variable: the call keeps its hinted type
            Assert.Equal("A", Returns(ctx));
        }

        [Theory]
        [InlineData("string|int", "is_string($v)", "String", "Integer|Null")]
        [InlineData("string|int", "!is_string($v)", "Integer|Null", "String")]
        [InlineData("A|B", "$v instanceof A", "A", "Null|B")]
        [InlineData("A|B", "!$v instanceof A", "Null|B", "A")]
        public void BranchesNarrowTheTypeOfTheTestedVariable(string doc, string cond, string inThen, string after)
        {
            // Both return statements read $v: one in the branch, one after it.
            var php = new Php("<?php class A { } class B { } function k($v) { if (" + cond + ") { return $v; } return $v; }");
            var classes = new Statement[] { php.Class("A"), php.Class("B") };
            var p = php.P("v");
            // Conditions containing is_string become a call; all others become an instanceof test
            // against A.
            Expression test = cond.Contains("is_string") ? php.Call("is_string", php.V("v")) : php.InstanceOf(php.V("v"), "A");
            // A leading "!" wraps the test in a negation, with a span that starts one character
            // earlier to include the "!".
            if (cond.StartsWith("!")) test = new UnaryEx(new Span(test.Span.Start - 1, test.Span.Length + 1), Operations.LogicNegation, test);
            var thenUse = php.V("v");
            var afterUse = php.V("v");
            var f = php.Function("k", "/** @param " + doc + " $v */", new[] { p }, php.If(test, php.Block(php.Return(thenUse))), php.Return(afterUse));
            var ctx = Analyze(php, f, classes[0], classes[1], f);
            // Since the then branch returns, the type after the if is what the narrowing leaves
            // for the false edge. For example, "is_string($v)" leaves Integer|Null.
            Assert.Equal(new[] { inThen, after }, new[] { T(thenUse, ctx), T(afterUse, ctx) });
        }

        [Theory]
        [InlineData("&$p", "Any Type")]
        [InlineData("$p", "String")]
        public void AnArgumentPassedByReferenceMayChangeItsType(string param, string after)
        {
            var php = new Php("<?php function r(" + param + ") { } function f() { $v = 'a'; r($v); return $v; }");
            // The parameter is by reference exactly when the PHP text starts with "&".
            var r = php.Function("r", new[] { php.P("p", byRef: param.StartsWith("&")) });
            var f = php.Function("f", new FormalParam[0], php.Stmt(php.Set(php.V("v"), php.S("a"))), php.Stmt(php.Call("r", php.V("v"))), php.Return(php.V("v")));
            Assert.Equal(after, Returns(Analyze(php, f, r, f)));
        }

        [Fact]
        public void ACompoundAssignmentGivesTheVariableTheTypeOfItsResult()
        {
            var php = new Php("<?php function f() { $t = 'a'; $t .= 1; return $t; }");
            var f = php.Function("f", new FormalParam[0], php.Stmt(php.Set(php.V("t"), php.S("a"))),
                php.Stmt(php.Set(Operations.AssignAppend, php.V("t"), php.I(1))), php.Return(php.V("t")));
            // After $t .= 1, the variable takes the String result of the append.
            Assert.Equal("String", Returns(Analyze(php, f, f)));
        }

        [Fact]
        public void FieldsTakeTheirTypesFromPhpDocAndFromAssignments()
        {
            var php = new Php("<?php class A { public $s; public $t; function n() { $this->t = 'q'; } function m() { return $this->s; } function u() { return $this->t; } }");
            var s = new FieldDecl(php.Find("$s"), new VariableName("s"), null);
            var t = new FieldDecl(php.Find("$t"), new VariableName("t"), null);
            var n = php.MethodDecl("n", null, new FormalParam[0], php.Stmt(php.Set(php.Field(php.V("this"), "t"), php.S("q"))));
            var m = php.MethodDecl("m", null, new FormalParam[0], php.Return(php.Field(php.V("this"), "s")));
            var u = php.MethodDecl("u", null, new FormalParam[0], php.Return(php.Field(php.V("this"), "t")));
            // Only $s carries a @var doc block; $t gets its type only from the assignment in n.
            var a = php.Class("A", new FieldDeclList(s.Span, PhpMemberAttributes.Public, new List<FieldDecl> { s }, new PHPDocBlock("/** @var string */")),
                new FieldDeclList(t.Span, PhpMemberAttributes.Public, new List<FieldDecl> { t }, null), n, m, u);
            // InitFieldTypeInfos is turned on so fields get type infos.
            var driver = AnalysisDriver.CreateTypeAnalysisDriver(new CodeTablesSettings { InitFieldTypeInfos = true }, new TypeAnalysisSettings());
            driver.AnalyzeFile(driver.CodeTables.UpdateAST("a.php", php.File(a)));
            // m reads the documented $s, and u reads $t, which is assigned only 'q'.
            Assert.Equal(new[] { "String|Null", "String" }, new[] { Returns(m.GetRoutineContext()), Returns(u.GetRoutineContext()) });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReanalyzeTypesAnAddedStatementAndRemoveAddedDataUndoesIt(bool staticDriver)
        {
            // The text after f is the source of the added statement, so its spans lie outside f's
            // body.
            var php = new Php("<?php function f() { $x = 1; $y = 'a'; $w = $y + 2; return $x; } $z = $y + $x;");
            var f = php.Function("f", new FormalParam[0], php.Stmt(php.Set(php.V("x"), php.I(1))), php.Stmt(php.Set(php.V("y"), php.S("a"))),
                php.Stmt(php.Set(php.V("w"), php.Bin(Operations.Add, php.V("y"), php.I(2)))), php.Return(php.V("x")));
            var z = php.V("z");
            var y = php.V("y");
            var x = php.V("x");
            // $z, $y and $x are new expression objects, used only in the added statement, so their
            // types show what Reanalyze inferred.
            var added = php.Stmt(php.Set(z, php.Bin(Operations.Add, y, x)));
            var warnings = new List<Warning>();
            var settings = new TypeAnalysisSettings { AnnotateBasicBlocks = true };
            var driver = staticDriver
                ? AnalysisDriver.CreateStaticAnalysisDriver(warnings.Add, new CodeTablesSettings(), settings, new WarningAnalysisSettings())
                : AnalysisDriver.CreateTypeAnalysisDriver(new CodeTablesSettings(), settings);
            driver.AnalyzeFile(driver.CodeTables.UpdateAST("a.php", php.File(f)));
            var ctx = f.GetRoutineContext();
            // Variable count before the insertion, so the added $z can be seen and then removed.
            int vars = ctx.VarsCount;
            // Drops the warnings of the first analysis, so only those of the added statement
            // remain to check.
            warnings.Clear();
            // after $w = $y + 2; (index 2), whose own warning does not overlap the added statement
            var data = driver.Reanalyze(new RoutineDecl(f, null), ctx.FlowGraph.Blocks.First(b => b.Statements.Count > 0), 2, added, ctx);
            // $y and $x take f's types at the insertion point: String and Integer.
            Assert.Equal(new[] { "String", "Integer" }, new[] { T(y, ctx), T(x, ctx) });
            Assert.Equal(staticDriver ? new[] { "AddingStrings: $y + $x" } : new string[0], warnings.Select(w => w.WarningType + ": " + php.Unit.GetSourceCode(w.Span)));
            // The added statement introduces $z, one more variable in the context.
            Assert.Equal(vars + 1, ctx.VarsCount);
            // Undoes the insertion; the count must return to its earlier value.
            data.RemoveAddedData();
            Assert.Equal(vars, ctx.VarsCount);
        }

        /// <summary><c>$b</c> binds <c>$a</c> by reference, the closure captures <c>$c</c> by reference and <c>$d</c> by value.</summary>
        private static FunctionDecl Aliases(Php php, out Expression[] atEnd)
        {
            var body = new List<Statement> { php.Stmt(php.Set(php.V("a"), php.I(1))), php.Stmt(php.Ref(php.V("b"), php.V("a"))),
                php.Stmt(php.Set(php.V("b"), php.S("x"))), php.Stmt(php.Set(php.V("c"), php.I(2))), php.Stmt(php.Set(php.V("d"), php.I(3))) };
            var fn = php.V("fn");
            int start = php.Find("function()").Start;
            // The capture of $c is by reference and the capture of $d is by value; neither has a
            // type hint or default.
            var uses = new List<FormalParam> { new FormalParam(php.Find("$c"), "c", null, true, null, null), new FormalParam(php.Find("$d"), "d", null, false, null, null) };
            // The closure spans from "function()" to the located "}", with no parameters and an
            // empty body.
            var lambda = new LambdaFunctionExpr(new Span(start, php.Find("}").Start + 1 - start), new Signature(false, new List<FormalParam>()), uses, new List<Statement>());
            body.Add(php.Stmt(php.Set(fn, lambda)));
            body.Add(php.Stmt(php.Call("g")));
            // The three returned operands are kept, so their types can be read after analysis.
            atEnd = new Expression[] { php.V("a"), php.V("c"), php.V("d") };
            body.Add(php.Return(php.Concat(atEnd)));
            return php.Function("f", new FormalParam[0], body.ToArray());
        }

        /// <summary>
        /// Source text for the tree built by Aliases; its spans are located in this string.
        /// </summary>
        private const string AliasesCode = "<?php function f() { $a = 1; $b = &$a; $b = 'x'; $c = 2; $d = 3; $fn = function() use (&$c, $d) { }; g(); return $a . $c . $d; }";

        [Fact]
        public void PointsToFollowsReferenceAssignmentsAndClosuresCapturingByReference()
        {
            var php = new Php(AliasesCode);
            Expression[] atEnd;
            var f = Aliases(php, out atEnd);
            var ctx = Analyze(php, f, f);
            System.Func<string, int> i = name => ctx.GetVarIndex(new VariableName(name));
            // $b was bound to $a by reference, so $b points to $a, and $a points to nothing.
            Assert.Equal(new[] { i("a") }, ctx.PointsTo(i("b")));
            Assert.Empty(ctx.PointsTo(i("a")));
            Assert.Equal(new[] { true, false }, new[] { ctx.CanBePointer(i("b")), ctx.CanBePointer(i("a")) });
            // $a is the one variable that can be pointed to; $c is the one captured by reference.
            Assert.Equal(new[] { i("a") }, ctx.CanBePointedTo());
            Assert.Equal(new[] { i("c") }, ctx.GetLambdaCanBeCapturedByRef());
        }

        [Fact]
        public void WritesThroughReferencesAndCallsChangeTheAliasedVariables()
        {
            var php = new Php(AliasesCode);
            Expression[] atEnd;
            var f = Aliases(php, out atEnd);
            var ctx = Analyze(php, f, f);
            // $a is written through $b, so it is String|Integer. $c is Any Type because a
            // by-reference capture precedes g(). $d, captured by value, stays Integer.
            Assert.Equal(new[] { "String|Integer", "Any Type", "Integer" }, atEnd.Select(e => T(e, ctx)));
        }

        [Fact]
        public void GraphLessAnalysisTypesStraightLineCodeAndLoops()
        {
            var php = new Php("<?php function g() { $x = 1; $s = 'a' . $x; $c = true; while ($c) { $y = $x; $x = 'q'; } if ($c) { $z = 1; } else { $z = 1.5; } $w = $z; return $x; }");
            var seen = new List<Expression>();
            System.Func<Expression, Expression> k = e => { seen.Add(e); return e; };
            var f = php.Function("g", new FormalParam[0], php.Stmt(php.Set(php.V("x"), k(php.I(1)))), php.Stmt(php.Set(php.V("s"), k(php.Concat(php.S("a"), k(php.V("x")))))),
                php.Stmt(php.Set(php.V("c"), php.B(true))),
                php.While(php.V("c"), php.Block(php.Stmt(php.Set(php.V("y"), k(php.V("x")))), php.Stmt(php.Set(php.V("x"), php.S("q"))))),
                php.If(php.V("c"), php.Block(php.Stmt(php.Set(php.V("z"), php.I(1)))), php.Block(php.Stmt(php.Set(php.V("z"), php.D("1.5"))))),
                php.Stmt(php.Set(php.V("w"), k(php.V("z")))), php.Return(k(php.V("x"))));
            var driver = AnalysisDriver.CreateTypeAnalysisDriver();
            driver.CodeTables.UpdateAST("a.php", php.File(f));
            // The context is created directly, without the driver analysing f, so only
            // GraphLessTypeAnalysis types it.
            var ctx = RoutineContext.Create(new RoutineDecl(f, null), driver.TypeTables, new RoutineContext.Settings { CodeTablesSettings = new CodeTablesSettings() });
            new GraphLessTypeAnalysis(ctx, driver.TypeTables, new TypeAnalysisSettings()).Analyze(f.Body);
            // In the loop, $y = $x sees Integer from before the loop and String from an earlier
            // iteration, giving String|Integer. $z joins Integer and Double from the two branches.
            Assert.Equal(new[] { "Integer", "Integer", "String", "String|Integer", "Integer|Double", "String|Integer" }, seen.Select(e => T(e, ctx)));
            Assert.Equal("String|Integer", Returns(ctx));
        }

        [Fact]
        public void GraphLessAnalysisKeepsTheFlowOfABreakOutOfAnIfWithElse()
        {
            var php = new Php("<?php function g($c) { while ($c) { if ($c) { $x = 1; break; } else { $y = 2; } $x = 'a'; } return $x; }");
            // The break carries no expression.
            var f = php.Function("g", new[] { php.P("c") }, php.While(php.V("c"), php.Block(
                php.If(php.V("c"), php.Block(php.Stmt(php.Set(php.V("x"), php.I(1))), new JumpStmt(php.Find("break;"), JumpStmt.Types.Break, null)),
                    php.Block(php.Stmt(php.Set(php.V("y"), php.I(2))))),
                php.Stmt(php.Set(php.V("x"), php.S("a"))))), php.Return(php.V("x")));
            var driver = AnalysisDriver.CreateTypeAnalysisDriver();
            driver.CodeTables.UpdateAST("a.php", php.File(f));
            var ctx = RoutineContext.Create(new RoutineDecl(f, null), driver.TypeTables, new RoutineContext.Settings { CodeTablesSettings = new CodeTablesSettings() });
            new GraphLessTypeAnalysis(ctx, driver.TypeTables, new TypeAnalysisSettings()).Analyze(f.Body);
            // The break leaves the loop with $x = 1, and a full iteration ends with $x = 'a', so
            // the return joins Integer and String.
            Assert.Equal("String|Integer", Returns(ctx));
        }
    }
}
