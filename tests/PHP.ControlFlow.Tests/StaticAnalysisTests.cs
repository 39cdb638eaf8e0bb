/*
 * Checks the static-analysis driver by building PHP syntax trees by hand for a given source string
 * and comparing the warnings it reports. Each tree node's span points into that string, so every
 * warning can be rendered with the exact source text it covers. Theory rows come from Faults and
 * Rules as code, a tree builder, expected warning strings and optional settings.
 * EachFaultIsReportedAtItsSpan builds the tree, and Analyze registers the file with the driver and
 * analyses it. Texts then sorts the warnings and formats them. The span helpers compute offsets
 * from text located in the source, so each span must match the code string character for
 * character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core.AST;
using PHP.Core.Text;
using Xunit;

namespace PHP.ControlFlow.Tests
{
    /// <summary>
    /// J2 (static analysis with warnings) and J12 (constant propagation and evaluation) through
    /// <see cref="AnalysisDriver.CreateStaticAnalysisDriver(Action{Warning}, ITypeTables[])"/>.
    /// Each warning is given as "Kind 'source text of its span': message".
    /// </summary>
    public class StaticAnalysisTests
    {
        /// <summary>
        /// Shared empty parameter array, passed for every routine that declares no parameters.
        /// </summary>
        private static readonly FormalParam[] None = new FormalParam[0];
        /// <summary>
        /// Message text expected after every DeadCode warning; test rows concatenate it into their
        /// expected strings.
        /// </summary>
        private const string Dead = "Statement is not reachable from program execution entry points.";

        /// <summary>
        /// Collects warnings in the order they are reported, to check that a driver created with
        /// only a sink sends its warnings there.
        /// </summary>
        private class Sink : IWarningSink
        {
            public readonly List<Warning> Warnings = new List<Warning>();
            public void Report(Warning warning) { Warnings.Add(warning); }
        }

        /// <summary>
        /// Sorts by span start, then by warning type, so the expected arrays do not depend on the
        /// order in which routines are analysed. Each warning becomes its type, the source text of
        /// its span in quotes, and its message as rendered against the unit.
        /// </summary>
        private static List<string> Texts(Php php, IEnumerable<Warning> warnings)
        {
            return warnings.OrderBy(w => w.Span.Start).ThenBy(w => w.WarningType)
                .Select(w => w.WarningType + " '" + php.Unit.GetSourceCode(w.Span) + "': " + w.ToString(php.Unit)).ToList();
        }

        /// <summary>
        /// A null settings value gives a driver with no type tables. Otherwise the driver gets
        /// field type infos, a type analysis run in warnings and fields mode, and the given warning
        /// settings. The list's Add method is the warning callback, so the list receives warnings
        /// in report order before Texts sorts them.
        /// </summary>
        private static List<string> Analyze(Php php, GlobalCode file, WarningAnalysisSettings settings = null)
        {
            var warnings = new List<Warning>();
            var driver = settings == null
                ? AnalysisDriver.CreateStaticAnalysisDriver(warnings.Add, new ITypeTables[0])
                : AnalysisDriver.CreateStaticAnalysisDriver(warnings.Add, new CodeTablesSettings { InitFieldTypeInfos = true },
                    new Analyses.TypeAnalysis.TypeAnalysisSettings { WarningsAnalysis = true, FieldsAnalysis = true }, settings);
            // UpdateAST registers the tree as "a.php", and its result is what AnalyzeFile
            // analyses.
            driver.AnalyzeFile(driver.CodeTables.UpdateAST("a.php", file));
            return Texts(php, warnings);
        }

        private static ItemUse Index(Php p, VarLikeConstructUse array, Expression index)
        {
            // The item span runs from the array expression's start through the located "]",
            // inclusive. For example, $a at 10 and "]" at 15 give Span(10, 6), which covers
            // "$a[..]".
            return new ItemUse(new Span(array.Span.Start, p.Find("]").Start + 1 - array.Span.Start), array, index);
        }

        private static ListEx ListOf(Php p, params Expression[] items)
        {
            // Assumes the first item follows "list(" directly, with no space: an item at 27 gives
            // a list starting at 22.
            int start = items[0].Span.Start - "list(".Length;
            var five = p.I(5);
            // The span ends one character past the start of five, so it covers the one-character
            // right-hand operand.
            return new ListEx(new Span(start, five.Span.Start + 1 - start), new List<Expression>(items), five);
        }

        /// <summary><c>$$name</c></summary>
        private static IndirectVarUse Indirect(Php p, string name)
        {
            var v = p.V(name);
            // Moves the start back one and lengthens by one to take in the leading "$". A variable
            // spanned (100, 2) becomes (99, 3), the text "$$n".
            return new IndirectVarUse(new Span(v.Span.Start - 1, v.Span.Length + 1), v);
        }

        /// <summary>
        /// An array literal with no items, spanned over the text "array()".
        /// </summary>
        private static ArrayEx EmptyArray(Php p) { return new ArrayEx(p.Find("array()"), new List<Item>()); }

        /// <summary>
        /// Row layout read by EachFaultIsReportedAtItsSpan: code, builder, expected warnings,
        /// settings. Null settings select the plain driver in Analyze.
        /// </summary>
        private static object[] Case(string code, Func<Php, Statement[]> build, params string[] expected)
        {
            return new object[] { code, build, expected, null };
        }

        /// <summary>
        /// Rows built here make Analyze enable field type infos and warnings-mode type analysis
        /// with these settings.
        /// </summary>
        private static object[] Case(WarningAnalysisSettings settings, string code, Func<Php, Statement[]> build, params string[] expected)
        {
            return new object[] { code, build, expected, settings };
        }

        [Fact]
        public void WarningsOfAnUpdatedFileGoToTheSink()
        {
            var sink = new Sink();
            // Driver created with only the sink as its warning target.
            var driver = AnalysisDriver.CreateStaticAnalysisDriver(sink);
            var old = new Php("<?php function f() { return 1; }");
            // The old version is only registered, not analysed, so any warnings it might cause
            // never reach the sink.
            driver.CodeTables.UpdateAST("a.php", old.File(old.Function("f", None, old.Return(old.I(1)))));
            var php = new Php("<?php function f() { $x = 1; return $y; }");
            // Replaces a.php and analyses the new tree; the two expected warnings come from this
            // version alone.
            driver.UpdateAndAnalyze("a.php", php.File(php.Function("f", None,
                php.Stmt(php.Set(php.V("x"), php.I(1))), php.Return(php.V("y")))));
            Assert.Equal(new[] {
                "UnusedVariable '$x': Variable [$x] is never used.",
                "UninitializedVarUse '$y': Uninitialized reference of variable [$y]." }, Texts(php, sink.Warnings));
        }

        [Fact]
        public void ARoutineWhoseResultsWereRemovedIsAnalysedAgain()
        {
            var warnings = new List<Warning>();
            // FreeRoutineContexts is turned on and no type analysis settings are passed.
            var driver = AnalysisDriver.CreateStaticAnalysisDriver(warnings.Add, new CodeTablesSettings(), null, new WarningAnalysisSettings { FreeRoutineContexts = true });
            var a = new Php("<?php function g() { return 1; }");
            driver.UpdateAndAnalyze("a.php", a.File(a.Function("g", None, a.Return(a.I(1)))));
            var b = new Php("<?php /** @return int */ function f() { return g(); }");
            // The returned file is kept so b.php can be analysed again later without
            // re-registering it.
            var bFile = driver.UpdateAndAnalyze("b.php", b.File(b.Function("f", "/** @return int */", None, b.Return(b.Call("g")))));
            // changing a.php removes the results of f, which called g
            var a2 = new Php("<?php function g() { return 'x'; }");
            driver.UpdateAndAnalyze("a.php", a2.File(a2.Function("g", None, a2.Return(a2.S("x")))));
            // The list has collected warnings since the first call. An exact match therefore also
            // shows that analysing f against the integer-returning g reported nothing. The one
            // warning comes from the second analysis of f, against the string-returning g.
            driver.AnalyzeFile(bFile);
            Assert.Equal(new[] { "ReturnTypeMismatch 'g()': Function [f] returns an incorrect type [String] instead of the hinted type [Integer]." }, Texts(b, warnings));
        }

        [Fact]
        public void ConstantPropagationKeepsANullConstantApartFromAnUnsetVariable()
        {
            var php = new Php("<?php function f() { $a = null; return $a; }");
            var f = php.Function("f", None, php.Stmt(php.Set(php.V("a"), php.Null())), php.Return(php.V("a")));
            // This driver serves only to register the file and supply type tables. The analysis
            // below runs on a routine context built by hand.
            var driver = AnalysisDriver.CreateTypeAnalysisDriver();
            driver.CodeTables.UpdateAST("a.php", php.File(f));
            // The context is created directly for f, with a null second argument to RoutineDecl
            // and default code table settings.
            var ctx = RoutineContext.Create(new RoutineDecl(f, null), driver.TypeTables, new RoutineContext.Settings { CodeTablesSettings = new CodeTablesSettings() });
            new ConstantPropagationAnalysis(driver.TypeTables, ctx).Analyze();
            // Exit is the flow graph's end node, so its data flow holds the values after the whole
            // body.
            var exit = (ConstantPropagationDataFlow)ctx.FlowGraph.Exit.DataFlow;
            Assert.Null(exit.GetValue(new PHP.Core.VariableName("a"), ctx));
        }

        [Fact]
        public void ConstantConditionsMakeDeadCode()
        {
            // $x holds 0 and $y holds false, so all three conditions are constant and falsy.
            // Returning $x keeps $x read.
            var php = new Php("<?php function f() { $x = 0; $y = false; if ($x) { echo 1; } if ($y) { echo 2; } if (false) { echo 3; } return $x; }");
            var file = php.File(php.Function("f", None,
                php.Stmt(php.Set(php.V("x"), php.I(0))), php.Stmt(php.Set(php.V("y"), php.Const("false"))),
                php.If(php.V("x"), php.Block(php.Echo(php.I(1)))), php.If(php.V("y"), php.Block(php.Echo(php.I(2)))),
                php.If(php.Const("false"), php.Block(php.Echo(php.I(3)))), php.Return(php.V("x"))));
            // No settings are passed, so Analyze uses the driver without type tables. The three
            // dead echo statements are still found.
            Assert.Equal(new[] { "DeadCode 'echo 1;': " + Dead, "DeadCode 'echo 2;': " + Dead, "DeadCode 'echo 3;': " + Dead }, Analyze(php, file));
        }

        /// <summary>
        /// Rows of code whose warnings cover one kind of fault or a small group of them.
        /// </summary>
        public static IEnumerable<object[]> Faults()
        {
            // A clean routine: an empty expected array asserts that no warning at all is reported.
            yield return Case("<?php function f() { $a = 1; return $a; }", p => new Statement[] { p.Function("f", None,
                p.Stmt(p.Set(p.V("a"), p.I(1))), p.Return(p.V("a"))) });
            yield return Case("<?php function f() { return $x; }", p => new Statement[] { p.Function("f", None, p.Return(p.V("x"))) },
                "UninitializedVarUse '$x': Uninitialized reference of variable [$x].");
            yield return Case("<?php function f() { return 1; echo 2; }", p => new Statement[] { p.Function("f", None,
                p.Return(p.I(1)), p.Echo(p.I(2))) },
                "DeadCode 'echo 2;': " + Dead);
            // All three operands of one echo are checked. The unary minus warning spans only the
            // operand array(), not the minus sign.
            yield return Case("<?php function f() { echo 'x' + 1, 1.5 | 1, -array(); }", p => new Statement[] { p.Function("f", None,
                p.Echo(p.Bin(Operations.Add, p.S("x"), p.I(1)), p.Bin(Operations.BitOr, p.D("1.5"), p.I(1)), p.Unary(Operations.Minus, "-", EmptyArray(p)))) },
                "AddingStrings ''x' + 1': Concatenating ['x'] and [1] may not have desired effect. Use explicit string concatenation.",
                "TypeMismatch '1.5 | 1': Variable [1.5] contains value of incorrect type - was [Double], expected [Integer].",
                "TypeMismatch 'array()': Variable [array()] contains value of incorrect type - was [PhpArray], expected [Integer|LongInt|Double].");
            // The parameter type and the return type come from the PHPDoc blocks passed to
            // Function, not from any hint in the signature.
            yield return Case("<?php /** @param int $a */ function g($a) { return $a; } /** @return int */ function f() { g('x'); return 'y'; }", p => new Statement[] {
                p.Function("g", "/** @param int $a */", new[] { p.P("a") }, p.Return(p.V("a"))),
                p.Function("f", "/** @return int */", None, p.Stmt(p.Call("g", p.S("x"))), p.Return(p.S("y"))) },
                "FunctionParameterTypeMismatch ''x'': Parameter [1] of [g] contains value of incorrect type - was [String], expected [Integer].",
                "ReturnTypeMismatch ''y'': Function [f] returns an incorrect type [String] instead of the hinted type [Integer].");
            // Both dereference warnings span only the variable, not the whole method call or field
            // access.
            yield return Case("<?php function f() { $a = null; $a->m(); $b = 1; return $b->c; }", p => new Statement[] { p.Function("f", None,
                p.Stmt(p.Set(p.V("a"), p.Const("null"))), p.Stmt(p.Method(p.V("a"), "m")),
                p.Stmt(p.Set(p.V("b"), p.I(1))), p.Return(p.Field(p.V("b"), "c"))) },
                "DereferencingNull '$a': Dereference of possibly null value.",
                "DereferencingScalar '$b': Attempting to dereference variable [$b] of scalar type [Integer].");
            yield return Case("<?php function g($a) { return $a; } function f() { return g(); }", p => new Statement[] {
                p.Function("g", new[] { p.P("a") }, p.Return(p.V("a"))), p.Function("f", None, p.Return(p.Call("g"))) },
                "MissingMandatoryParameters 'g()': Missing Mandatory Parameters: [g], [1] will have unpredictable state.");
            // This warning spans the whole function declaration, from "function" to its closing
            // brace.
            yield return Case("<?php /** @return int */ function f($a) { if ($a) { return 1; } }", p => new Statement[] {
                p.Function("f", "/** @return int */", new[] { p.P("a") }, p.If(p.V("a"), p.Block(p.Return(p.I(1))))) },
                "NotAllPathsReturnForNonVoidFunction 'function f($a) { if ($a) { return 1; } }': Not all possible execution paths return a value for non-void function.");
            yield return Case("<?php function f() { $x = 1; }", p => new Statement[] { p.Function("f", None, p.Stmt(p.Set(p.V("x"), p.I(1)))) },
                "UnusedVariable '$x': Variable [$x] is never used.");
            yield return Case("<?php function f() { $a = array(); $a[1.5] = 1; $b = 1; $b[0] = 2; $c = 1; return $c[0] . $a . $b; }", p => new Statement[] { p.Function("f", None,
                p.Stmt(p.Set(p.V("a"), EmptyArray(p))), p.Stmt(p.Set(Index(p, p.V("a"), p.D("1.5")), p.I(1))),
                p.Stmt(p.Set(p.V("b"), p.I(1))), p.Stmt(p.Set(Index(p, p.V("b"), p.I(0)), p.I(2))),
                p.Stmt(p.Set(p.V("c"), p.I(1))), p.Return(p.Concat(Index(p, p.V("c"), p.I(0)), p.V("a"), p.V("b")))) },
                "ArrayIndexMustBeStringOrInteger '1.5': The array index must be string or integer, not [Double].",
                "CannotUseScalarAsArray '$b': Variable [$b] of type [Integer] cannot be used as array.",
                "ScalarWithArraySubscript '$c': Unsupported operation att scalar types, cannot retrieve array index on type [Integer].");
            // The list assigns from the integer 5, so the list rule fires for the whole assignment
            // span.
            yield return Case("<?php function f() { list($a, $b) = 5; return $a . $b; }", p => new Statement[] { p.Function("f", None,
                p.Stmt(ListOf(p, p.V("a"), p.V("b"))), p.Return(p.Concat(p.V("a"), p.V("b")))) },
                "ListExWithoutArrayAsRValue 'list($a, $b) = 5': Using list(...) on a value of type [Integer] as the right hand operand: possible logic error.");
            // a nested list takes no item from a variable
            yield return Case("<?php function f($v) { list($a, list($b)) = $v; return $a . $b; }", p =>
            {
                // The inner list gets a null value, because its items come from the outer list.
                // The expected array is empty, so neither $a nor $b is flagged, and the inner list
                // is not reported for lacking an array operand.
                var ps = new[] { p.P("v") }; var a = p.V("a"); var b = p.V("b"); var inner = new ListEx(p.Over("list", b, b), new List<Expression> { b }, null);
                var v = p.V("v"); var list = new ListEx(p.Over("list", a, v), new List<Expression> { a, inner }, v);
                return new Statement[] { p.Function("f", ps, p.Stmt(list), p.Return(p.Concat(p.V("a"), p.V("b")))) };
            });
            // A literal argument to a by-reference parameter is reported at the literal itself.
            yield return Case("<?php function g(&$a) { $a = 1; } function f() { g(1); }", p => new Statement[] {
                p.Function("g", new[] { p.P("a", byRef: true) }, p.Stmt(p.Set(p.V("a"), p.I(1)))), p.Function("f", None, p.Stmt(p.Call("g", p.I(1)))) },
                "CannotBePassedAsReference '1': Parameter [1] of [g] must be passed in a variable as it is marked as passed by reference.");
            // An endless loop whose exit is removed as dead code, and one with no exit at all.
            yield return Case("<?php function f() { while (true) { } } /** @return int */ function g() { for (;;) { } }", p => new Statement[] {
                p.Function("f", None, p.While(p.Const("true"), p.Block())),
                p.Function("g", "/** @return int */", None, EndlessFor(p)) },
                "NoExitPoint 'function f() { while (true) { } }': Routine has no possible exit point.",
                "NoExitPoint 'function g() { for (;;) { } }': Routine has no possible exit point.");
            // objects of any class may be dereferenced, a string may not
            yield return Case("<?php class A { function m() { $this->n = 'x'; } } function f() { $o = new A(); $s = 'abc'; $o->m(); return $s->len(); }", p => new Statement[] {
                p.Class("A", p.MethodDecl("m", null, None, p.Stmt(p.Set(p.Field(p.V("this"), "n"), p.S("x"))))),
                p.Function("f", None, p.Stmt(p.Set(p.V("o"), p.New(p.Type("A")))), p.Stmt(p.Set(p.V("s"), p.S("abc"))),
                    p.Stmt(p.Method(p.V("o"), "m")), p.Return(p.Method(p.V("s"), "len"))) },
                "DereferencingScalar '$s': Attempting to dereference variable [$s] of scalar type [String].");
            // try without catch, and a finally block's variables
            yield return Case("<?php function t() { try { f(); } finally { echo 'f'; } echo 'x'; } function u() { try { f(); } catch (E $e) { } finally { $z = 1; echo $z; } }", p => new Statement[] {
                p.Function("t", None, Try(p, p.Block(p.Stmt(p.Call("f"))), null, p.Echo(p.S("f"))), p.Echo(p.S("x"))),
                p.Function("u", None, Try(p, p.Block(p.Stmt(p.Call("f"))), Catch(p), p.Stmt(p.Set(p.V("z"), p.I(1))), p.Echo(p.V("z")))) });
            // a compound assignment assigns its result, a post-increment's value is the old one
            yield return Case("<?php function f() { $x = 1; $x -= 1; $i = 0; if ($i++) { echo 'one'; } if ($x) { echo 'nonzero'; } else { echo 'zero'; } }", p => new Statement[] { p.Function("f", None,
                p.Stmt(p.Set(p.V("x"), p.I(1))), p.Stmt(p.Set(Operations.AssignSub, p.V("x"), p.I(1))), p.Stmt(p.Set(p.V("i"), p.I(0))),
                p.If(p.Inc(p.V("i")), p.Block(p.Echo(p.S("one")))),
                p.If(p.V("x"), p.Block(p.Echo(p.S("nonzero"))), p.Block(p.Echo(p.S("zero"))))) },
                "DeadCode 'echo 'one';': " + Dead, "DeadCode 'echo 'nonzero';': " + Dead);
            // == and === compare values as PHP does, false joins as '', and $$n = & may rebind any local
            yield return Case("<?php function f($n) { if (1 === 2) { echo 1; } if ('a' . false != 'a') { echo 2; } if (1 != '1') { echo 3; } $b = 1; $a = 0; $$n = &$b; if ($a) { echo 4; } }", p => new Statement[] { p.Function("f", new[] { p.P("n") },
                p.If(p.Bin(Operations.Identical, p.I(1), p.I(2)), p.Block(p.Echo(p.I(1)))),
                p.If(p.Bin(Operations.NotEqual, p.Concat(p.S("a"), p.B(false)), p.S("a")), p.Block(p.Echo(p.I(2)))),
                p.If(p.Bin(Operations.NotEqual, p.I(1), p.S("1")), p.Block(p.Echo(p.I(3)))), p.Stmt(p.Set(p.V("b"), p.I(1))), p.Stmt(p.Set(p.V("a"), p.I(0))),
                p.Stmt(p.Ref(Indirect(p, "n"), p.V("b"))), p.If(p.V("a"), p.Block(p.Echo(p.I(4))))) },
                "DeadCode 'echo 1;': " + Dead, "DeadCode 'echo 2;': " + Dead, "DeadCode 'echo 3;': " + Dead);
        }

        /// <summary><c>try { ... } catch (E $e) { } finally { ... }</c>, with no catch when <paramref name="catchItem"/> is null.</summary>
        private static TryStmt Try(Php p, BlockStmt body, CatchItem catchItem, params Statement[] fin)
        {
            // fin must hold at least one statement. The finally item spans from "finally" to its
            // last statement.
            var finallyItem = new FinallyItem(p.Over("finally", fin[0], fin[fin.Length - 1]), fin.ToList());
            // The try statement spans from "try" to the last finally statement. A null catchItem
            // gives a null catch list, not an empty one.
            return new TryStmt(p.Over("try", body, fin[fin.Length - 1]), body.Statements.ToList(),
                catchItem == null ? null : new List<CatchItem> { catchItem }, finallyItem);
        }

        private static CatchItem Catch(Php p)
        {
            p.Find("E");
            var e = p.V("e");
            var block = p.Block();
            // The catch names type E, binds $e, and has no statements. Its span runs from "catch"
            // over the variable and the empty block.
            return new CatchItem(p.Over("catch", e, block), new PHP.Core.GenericQualifiedName(Php.Name("E")), e, new List<Statement>());
        }

        /// <summary>
        /// Rows from Faults and Rules share this method; the builder arrives as object and is cast
        /// back to its delegate type.
        /// </summary>
        [Theory]
        [MemberData(nameof(Faults))]
        [MemberData(nameof(Rules))]
        public void EachFaultIsReportedAtItsSpan(string code, object build, string[] expected, WarningAnalysisSettings settings)
        {
            var php = new Php(code);
            var file = php.File(((Func<Php, Statement[]>)build)(php));
            // An exact, ordered match: a missing, extra or differently spanned warning fails the
            // row.
            Assert.Equal(expected, Analyze(php, file, settings));
        }

        /// <summary>The rules the warnings rest on: narrowing branches, by-reference parameters, unused-variable settings, dead paths.</summary>
        public static IEnumerable<object[]> Rules()
        {
            // Turns on reporting of unused parameters, which is off by default; two rows below use
            // it.
            var reportParams = new WarningAnalysisSettings { IgnoreUnusedParameters = false };
            // narrowing: is_* on the true edge, !is_* on the false edge, === null; an is_* that cannot hold is dead
            yield return Case("<?php function f($a) { if (is_int($a)) { return $a->m(); } return 1; }", p => new Statement[] { p.Function("f", new[] { p.P("a") },
                p.If(p.Call("is_int", p.V("a")), p.Block(p.Return(p.Method(p.V("a"), "m")))), p.Return(p.I(1))) },
                "DereferencingScalar '$a': Attempting to dereference variable [$a] of scalar type [Integer].");
            // The false edge of !is_string leads to the early return, so $a reaching the method
            // call is narrowed to String.
            yield return Case("<?php function f($a) { if (!is_string($a)) { return 1; } return $a->m(); }", p => new Statement[] { p.Function("f", new[] { p.P("a") },
                p.If(p.Unary(Operations.LogicNegation, "!", p.Call("is_string", p.V("a"))), p.Block(p.Return(p.I(1)))), p.Return(p.Method(p.V("a"), "m"))) },
                "DereferencingScalar '$a': Attempting to dereference variable [$a] of scalar type [String].");
            // In the branch where $a === null holds, $a is taken as null, so dereferencing it
            // warns.
            yield return Case("<?php function f($a) { if ($a === null) { return $a->m(); } return 1; }", p => new Statement[] { p.Function("f", new[] { p.P("a") },
                p.If(p.Bin(Operations.Identical, p.V("a"), p.Const("null")), p.Block(p.Return(p.Method(p.V("a"), "m")))), p.Return(p.I(1))) },
                "DereferencingNull '$a': Dereference of possibly null value.");
            // $b holds the integer 1, so is_string($b) cannot hold and its branch is dead.
            yield return Case("<?php function f() { $b = 1; if (is_string($b)) { echo 1; } return $b; }", p => new Statement[] { p.Function("f", None,
                p.Stmt(p.Set(p.V("b"), p.I(1))), p.If(p.Call("is_string", p.V("b")), p.Block(p.Echo(p.I(1)))), p.Return(p.V("b"))) },
                "DeadCode 'echo 1;': " + Dead);
            // by reference: the callee sets the variable, so it is neither uninitialized nor a known constant
            yield return Case("<?php function g(&$a) { $a = 1; } function f() { $y = false; g($x); g($y); if ($y) { echo 1; } return $x; }", p => new Statement[] {
                p.Function("g", new[] { p.P("a", byRef: true) }, p.Stmt(p.Set(p.V("a"), p.I(1)))),
                p.Function("f", None, p.Stmt(p.Set(p.V("y"), p.Const("false"))), p.Stmt(p.Call("g", p.V("x"))), p.Stmt(p.Call("g", p.V("y"))),
                    p.If(p.V("y"), p.Block(p.Echo(p.I(1)))), p.Return(p.V("x"))) });
            // Passing an undefined variable by value is reported as an uninitialized use at the
            // argument.
            yield return Case("<?php function g($a) { return $a; } function f() { return g($x); }", p => new Statement[] {
                p.Function("g", new[] { p.P("a") }, p.Return(p.V("a"))), p.Function("f", None, p.Return(p.Call("g", p.V("x")))) },
                "UninitializedVarUse '$x': Uninitialized reference of variable [$x].");
            // unused parameters: ignored by default; else reported unless by reference, marked unused, or read by func_get_args()
            yield return Case("<?php function f($a) { return 1; }", p => new Statement[] { p.Function("f", new[] { p.P("a") }, p.Return(p.I(1))) });
            // Only $a is reported; the by-reference $b is not.
            yield return Case(reportParams, "<?php function f($a, &$b) { return 1; }", p => new Statement[] {
                p.Function("f", new[] { p.P("a"), p.P("b", byRef: true) }, p.Return(p.I(1))) },
                "UnusedVariable '$a': Variable [$a] is never used.");
            // Neither parameter is reported: $a is marked unused in its PHPDoc, and g reads its
            // arguments through func_get_args().
            yield return Case(reportParams, "<?php /** @param int $a unused */ function f($a) { return 1; } function g($b) { return func_get_args(); }", p => new Statement[] {
                p.Function("f", "/** @param int $a unused */", new[] { p.P("a") }, p.Return(p.I(1))),
                p.Function("g", new[] { p.P("b") }, p.Return(p.Call("func_get_args"))) });
            // dead paths: a dead statement before the end is no path without a return; a do-while at the start keeps the parameters
            yield return Case("<?php /** @return int */ function f() { return 1; foo(); }", p => new Statement[] {
                p.Function("f", "/** @return int */", None, p.Return(p.I(1)), p.Stmt(p.Call("foo"))) },
                "DeadCode 'foo()': " + Dead);
            // No warnings are expected: echo 1 stays live because $a comes from the caller,
            // although the body later sets it to false.
            yield return Case("<?php function f($a) { do { if ($a) { echo 1; } $a = false; } while ($a); }", p => new Statement[] { p.Function("f", new[] { p.P("a") },
                DoWhile(p, p.Block(p.If(p.V("a"), p.Block(p.Echo(p.I(1)))), p.Stmt(p.Set(p.V("a"), p.Const("false")))), p.V("a"))) });
        }

        private static ForStmt EndlessFor(Php p)
        {
            // The span starts at "for (;;)" and ends at the end of the empty body block.
            var at = p.Find("for (;;)");
            var body = p.Block();
            // The three empty lists leave the loop with no expressions at all.
            return new ForStmt(new Span(at.Start, body.Span.Start + body.Span.Length - at.Start), new List<Expression>(), new List<Expression>(), new List<Expression>(), body);
        }

        private static WhileStmt DoWhile(Php p, Statement body, Expression cond)
        {
            // Type.Do makes the body run before cond is tested; the span is built with Around over
            // "do", the body and the condition.
            return new WhileStmt(p.Around("do", body, cond), WhileStmt.Type.Do, cond, body);
        }
    }
}
