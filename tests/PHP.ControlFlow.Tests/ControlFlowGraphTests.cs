/*
 * Checks control-flow graphs built from hand-made PHP syntax trees. Each case gives PHP text, a
 * builder that makes the matching tree with spans taken from that text, and the expected graph
 * written as text. Blocks are rendered through the source of their statements, so an expected
 * string reads like the code; a block without statements shows as # and its index. RemoveDeadCode
 * runs on each built graph, and the tests then compare the live edges, the dead blocks and the
 * warnings. Other tests compute the dominator tree and dominance frontiers over a cleaned or
 * ordered graph, and one test builds a function's graph through the type-analysis driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Framework;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;
using Xunit;

namespace PHP.ControlFlow.Tests
{
    public class ControlFlowGraphTests
    {
        [Fact]
        public void IfElseGraphIsWrittenAsDotText()
        {
            var php = new Php("<?php if ($a) { $b = \"x\"; echo $b; } else { $b = 2; } echo $b;");
            var a = php.V("a");
            // The literal's value is x, but its span covers the quotes, so the label below shows
            // the quotes escaped.
            var then = php.Block(php.Stmt(php.Set(php.V("b"), new StringLiteral(php.Find("\"x\""), "x"))), php.Echo(php.V("b")));
            var file = php.File(php.If(a, then, php.Block(php.Stmt(php.Set(php.V("b"), php.I(2))))), php.Echo(php.V("b")));
            var graph = ControlFlowGraph.Construct(file);
            // Every block is reachable, so RemoveDeadCode is expected to report that it removed
            // nothing.
            Assert.False(graph.RemoveDeadCode());
            // The expected graph has four boxes: condition, then, else and join. The two condition
            // edges are labelled $a and NOT $a. A box with two statements joins them with an
            // escaped \n. Line endings are normalised first so the comparison does not depend on
            // the platform's newline.
            Assert.Equal(
                "digraph flow {\n\t node[shape=box]\n\t graph[rankdir=\"TB\", concentrate=true];\n\t edge[headport=n, tailport=s];\n" +
                "\t0 [label=\"$a\"]\n\t1 [label=\"$b = \\\"x\\\"\\necho $b;\"]\n\t2 [label=\"$b = 2\"]\n\t3 [label=\"echo $b;\"]\n" +
                "\t0 -> 1 [label=\"$a\"]\n\t0 -> 2 [label=\"NOT $a\"]\n\t1 -> 3 []\n\t2 -> 3 []\n}\n",
                graph.GetDotGraph(php.Unit).Replace("\r\n", "\n"));
        }

        [Fact]
        public void RoutineFlowGraphLosesTheBranchOfAConstantCondition()
        {
            var php = new Php("<?php function f($a) { if ($a) { echo 1; } while (false) { echo 2; } echo 3; }");
            var f = php.Function("f", new[] { php.P("a") },
                php.If(php.V("a"), php.Block(php.Echo(php.I(1)))),
                php.While(php.B(false), php.Block(php.Echo(php.I(2)))),
                php.Echo(php.I(3)));
            var driver = AnalysisDriver.CreateTypeAnalysisDriver();
            // f is loaded into the driver's code tables before RoutineContext.Create receives the
            // driver's type tables.
            driver.CodeTables.UpdateAST("a.php", php.File(f));
            var graph = RoutineContext.Create(f, driver.TypeTables, new RoutineContext.Settings { CodeTablesSettings = new CodeTablesSettings() }).FlowGraph;
            // The body of while (false) cannot run, so something is removed and the call is
            // expected to return true.
            Assert.True(graph.RemoveDeadCode());
            // The if without an else goes straight to the loop condition on NOT $a. The condition
            // false reaches echo 3; only through its negated edge; the edge into the loop body is
            // dead and not listed.
            Assert.Equal("$a -> echo 1; [$a], $a -> false [NOT $a], echo 1; -> false, false -> echo 3; [NOT false]", Edges(graph, php));
            Assert.Equal(new[] { "echo 2;" }, graph.DeadBlocks.Select(b => Text(b, php)));
            // The block removed as dead is expected to have IsDeadCode set.
            Assert.True(graph.DeadBlocks.Single().IsDeadCode);
        }

        public static IEnumerable<object[]> Graphs()
        {
            // loops
            yield return Case("<?php $i = 0; while ($i) { $i++; } echo $i;",
                p => new Statement[] { p.Stmt(p.Set(p.V("i"), p.I(0))), p.While(p.V("i"), p.Block(p.Stmt(p.Inc(p.V("i"))))), p.Echo(p.V("i")) },
                "$i = 0 -> $i, $i -> $i++ [$i], $i -> echo $i; [NOT $i], $i++ -> $i");
            // In the do-while, continue jumps to the condition $b, not to the top of the body. The
            // body's first block is the if condition $a, and a true $b loops back to it.
            yield return Case("<?php do { if ($a) continue; echo 1; } while ($b); echo 7;", p =>
            {
                var a = p.V("a"); var c = Jump(p, "continue", JumpStmt.Types.Continue);
                var body = p.Block(p.If(a, c), p.Echo(p.I(1))); var b = p.V("b");
                return new Statement[] { new WhileStmt(default(Span), WhileStmt.Type.Do, b, body), p.Echo(p.I(7)) };
            }, "$a -> echo 1; [NOT $a], $a -> $b [$a], echo 1; -> $b, $b -> $a [$b], $b -> echo 7; [NOT $b]");
            yield return Case("<?php for ($i = 0; $i < 9; $i++) { if ($i) continue; echo $i; } echo 7;", p =>
            {
                // Condition and action are single expressions; For wraps each into a one-item
                // list.
                var init = p.Set(p.V("i"), p.I(0)); var cond = p.Bin(Operations.LessThan, p.V("i"), p.I(9)); var action = p.Inc(p.V("i"));
                // Here continue is expected to reach the action $i++, which then leads back to the
                // condition.
                var body = p.Block(p.If(p.V("i"), Jump(p, "continue", JumpStmt.Types.Continue)), p.Echo(p.V("i")));
                return new Statement[] { For(init, cond, action, body), p.Echo(p.I(7)) };
            }, "$i = 0 -> $i < 9, $i < 9 -> $i [$i < 9], $i < 9 -> echo 7; [NOT $i < 9], $i -> echo $i; [NOT $i], $i -> $i++ [$i], echo $i; -> $i++, $i++ -> $i < 9");
            yield return Case("<?php for ($i = 0; $i < 9; ) { echo $i; } echo 7;", p =>
            {
                var init = p.Set(p.V("i"), p.I(0)); var cond = p.Bin(Operations.LessThan, p.V("i"), p.I(9));
                // With no action the body leads straight back to the condition.
                return new Statement[] { For(init, cond, null, p.Block(p.Echo(p.V("i")))), p.Echo(p.I(7)) };
            }, "$i = 0 -> $i < 9, $i < 9 -> echo $i; [$i < 9], $i < 9 -> echo 7; [NOT $i < 9], echo $i; -> $i < 9");
            // With no condition the loop edges carry no branch expression, and break leads to echo
            // 7;. The empty block #4 is the only dead one.
            yield return Case("<?php for (;;) { echo 1; break; } echo 7;",
                p => new Statement[] { For(null, null, null, p.Block(p.Echo(p.I(1)), Jump(p, "break", JumpStmt.Types.Break))), p.Echo(p.I(7)) },
                "#0 -> #1, #1 -> echo 1;, echo 1; -> echo 7;", "#4");
            yield return Case("<?php foreach ($arr as $k => $v) { echo $v; } echo 7;", p =>
            {
                var arr = p.V("arr"); var k = p.V("k"); var v = p.V("v");
                // A foreach is expected to expand into reset($arr), then the test key($arr) !==
                // null. The body block first takes $v = current($arr), then $k = key($arr), runs
                // the loop body and ends with next($arr).
                return new Statement[] { new ForeachStmt(default(Span), arr, new ForeachVar(k), new ForeachVar(v), p.Block(p.Echo(p.V("v")))), p.Echo(p.I(7)) };
            }, "reset($arr) -> key($arr) !== null, key($arr) !== null -> $v = current($arr) $k = key($arr) echo $v; next($arr) [key($arr) !== null], " +
               "key($arr) !== null -> echo 7; [NOT key($arr) !== null], $v = current($arr) $k = key($arr) echo $v; next($arr) -> key($arr) !== null");
            yield return Case("<?php while ($a) { while ($b) { if ($c) break 2; continue 2; } echo 5; } echo 7;", p =>
            {
                var a = p.V("a"); var b = p.V("b"); var c = p.V("c");
                // break 2 in the inner loop is expected to reach echo 7; after the outer loop, and
                // continue 2 the outer condition $a. The empty block #7 is left dead.
                var inner = p.While(b, p.Block(p.If(c, Jump(p, "break", JumpStmt.Types.Break, 2)), Jump(p, "continue", JumpStmt.Types.Continue, 2)));
                return new Statement[] { p.While(a, p.Block(inner, p.Echo(p.I(5)))), p.Echo(p.I(7)) };
            }, "#0 -> $a, $a -> #2 [$a], $a -> echo 7; [NOT $a], #2 -> $b, $b -> $c [$b], $b -> echo 5; [NOT $b], $c -> echo 7; [$c], $c -> $a [NOT $c], echo 5; -> $a", "#7");
            yield return Case("<?php while ($a) { while ($b) { break $n; } } echo 7;", p =>
            {
                // The break level is the variable $n, which is not a literal number, so the $n
                // block gets unconditioned edges to the exits of both loops: #5 and echo 7;.
                var a = p.V("a"); var b = p.V("b"); var n = p.V("n"); var brk = new JumpStmt(n.Span, JumpStmt.Types.Break, n);
                return new Statement[] { p.While(a, p.Block(p.While(b, p.Block(brk)))), p.Echo(p.I(7)) };
            }, "#0 -> $a, $a -> #2 [$a], $a -> echo 7; [NOT $a], #2 -> $b, $b -> $n [$b], $b -> #5 [NOT $b], $n -> #5, $n -> echo 7;, #5 -> $a", "#7");
            // A constant-true condition gets no NOT true edge, so echo 7; after the loop is dead.
            yield return Case("<?php while (true) { echo 1; } echo 7;",
                p => new Statement[] { p.While(p.B(true), p.Block(p.Echo(p.I(1)))), p.Echo(p.I(7)) },
                "#0 -> true, true -> echo 1; [true], echo 1; -> true", "echo 7;");
            // switch
            yield return Case("<?php switch ($a) { case 1: echo 1; case 2: echo 2; break; default: echo 3; } echo 7;", p =>
            {
                var a = p.V("a");
                // The first case block holds $a and 1 and tests $a==1. Case 1 has no break, so it
                // falls through into echo 2;. The test block of case 2 holds only 2.
                var c1 = new CaseItem(p.Find("case"), p.I(1), new List<Statement> { p.Echo(p.I(1)) });
                var c2 = new CaseItem(p.Find("case"), p.I(2), new List<Statement> { p.Echo(p.I(2)), Jump(p, "break", JumpStmt.Types.Break) });
                var d = new DefaultItem(p.Find("default"), new List<Statement> { p.Echo(p.I(3)) });
                return new Statement[] { new SwitchStmt(default(Span), a, new List<SwitchItem> { c1, c2, d }), p.Echo(p.I(7)) };
            }, "$a 1 -> echo 1; [$a==1], $a 1 -> 2 [NOT $a==1], echo 1; -> echo 2;, 2 -> echo 2; [$a==2], 2 -> echo 3; [NOT $a==2], echo 2; -> echo 7;, echo 3; -> echo 7;");
            yield return Case("<?php switch ($a) { default: echo 3; } echo 7;", p =>
            {
                // A switch with only a default gets no test; $a leads straight to its body.
                var a = p.V("a"); var d = new DefaultItem(p.Find("default"), new List<Statement> { p.Echo(p.I(3)) });
                return new Statement[] { new SwitchStmt(default(Span), a, new List<SwitchItem> { d }), p.Echo(p.I(7)) };
            }, "$a -> echo 3;, echo 3; -> echo 7;");
            yield return Case("<?php while ($a) { switch ($b) { case 1: continue 2; case 2: break 2; } echo 5; } echo 7;", p =>
            {
                var a = p.V("a"); var b = p.V("b");
                // Inside a switch within a while, continue 2 is expected to reach $a through the
                // empty #3, and break 2 to reach echo 7; through #5.
                var c1 = new CaseItem(p.Find("case"), p.I(1), new List<Statement> { Jump(p, "continue", JumpStmt.Types.Continue, 2) });
                var c2 = new CaseItem(p.Find("case"), p.I(2), new List<Statement> { Jump(p, "break", JumpStmt.Types.Break, 2) });
                var body = p.Block(new SwitchStmt(p.Around("switch", b, b), b, new List<SwitchItem> { c1, c2 }), p.Echo(p.I(5)));
                return new Statement[] { p.While(a, body), p.Echo(p.I(7)) };
            }, "#0 -> $a, $a -> $b 1 [$a], $a -> echo 7; [NOT $a], $b 1 -> #3 [$b==1], $b 1 -> 2 [NOT $b==1], #3 -> $a, 2 -> #5 [$b==2], 2 -> echo 5; [NOT $b==2], #5 -> echo 7;, echo 5; -> $a");
            // exceptions
            // g() leads to the catch block as well, so it comes before it
            yield return Case("<?php try { f(); g(); } catch (Exception $e) { echo $e; } echo 7;", p =>
            {
                // Each call in the try body is expected to end its own block with an edge into the
                // catch block, which holds $e and then the catch body.
                var body = new List<Statement> { p.Stmt(p.Call("f")), p.Stmt(p.Call("g")) };
                return new Statement[] { new TryStmt(default(Span), body, new List<CatchItem> { Catch(p, "Exception", p.V("e"), p.Echo(p.V("e"))) }, null), p.Echo(p.I(7)) };
            }, "f() -> $e echo $e;, f() -> g(), g() -> $e echo $e;, g() -> echo 7;, $e echo $e; -> echo 7;");
            yield return Case("<?php try { f(); } catch (E $e) { echo 2; } finally { echo 1; } echo 7;", p =>
            {
                var body = new List<Statement> { p.Stmt(p.Call("f")) };
                var c = Catch(p, "E", p.V("e"), p.Echo(p.I(2)));
                // The finally body is expected to merge with the following echo 7; into one block,
                // which both the try and the catch flow into.
                var fin = new FinallyItem(default(Span), new List<Statement> { p.Echo(p.I(1)) });
                return new Statement[] { new TryStmt(default(Span), body, new List<CatchItem> { c }, fin), p.Echo(p.I(7)) };
            }, "f() -> $e echo 2;, f() -> echo 1; echo 7;, $e echo 2; -> echo 1; echo 7;");
            yield return Case("<?php try { f(); } finally { echo 1; } echo 7;", p =>
            {
                var body = new List<Statement> { p.Stmt(p.Call("f")) };
                // With no catch, the single expected edge goes from the try body into the finally
                // block.
                return new Statement[] { new TryStmt(default(Span), body, new List<CatchItem>(), new FinallyItem(default(Span), new List<Statement> { p.Echo(p.I(1)) })), p.Echo(p.I(7)) };
            }, "f() -> echo 1; echo 7;");
            yield return Case("<?php try { throw $x; } catch (Exception $e) { echo 2; } if ($a) throw $y; echo 7;", p =>
            {
                // A throw inside the try reaches only its catch. The uncaught throw $y; and the
                // end of the code both lead to the empty exit block #5.
                var body = new List<Statement> { Throw(p, p.V("x")) };
                var c = Catch(p, "Exception", p.V("e"), p.Echo(p.I(2)));
                return new Statement[] { new TryStmt(default(Span), body, new List<CatchItem> { c }, null), p.If(p.V("a"), Throw(p, p.V("y"))), p.Echo(p.I(7)) };
            }, "throw $x; -> $e echo 2;, $e echo 2; -> $a, $a -> throw $y; [$a], $a -> echo 7; [NOT $a], throw $y; -> #5, echo 7; -> #5");
            // return, exit, goto
            yield return Case("<?php if ($a) return; if ($b) exit(1); echo 7; return; echo 8;", p =>
            {
                var a = p.V("a"); var r = p.Return(); var b = p.V("b"); var one = p.I(1);
                // return and exit are expected to lead to the empty block #5, and echo 8; after
                // the last return is dead. The exit block holds its argument 1 before exit(1).
                return new Statement[] { p.If(a, r), p.If(b, p.Stmt(new ExitEx(p.Around("exit", one, one), one))), p.Echo(p.I(7)), p.Return(), p.Echo(p.I(8)) };
            }, "$a -> return; [$a], $a -> $b [NOT $a], return; -> #5, $b -> 1 exit(1) [$b], $b -> echo 7; return; [NOT $b], 1 exit(1) -> #5, echo 7; return; -> #5", "echo 8;");
            yield return Case("<?php goto end; echo 1; end: echo 7;",
                p => new Statement[] { new GotoStmt(p.Find("goto end;"), new Name("end")), p.Echo(p.I(1)), new LabelStmt(p.Find("end:"), new Name("end")), p.Echo(p.I(7)) },
                "#0 -> echo 7;", "echo 1;");
            yield return Case("<?php echo 0; a: echo 1; if ($b) goto a; echo 7;", p =>
            {
                var e0 = p.Echo(p.I(0)); var label = new LabelStmt(p.Find("a:"), new Name("a")); var e1 = p.Echo(p.I(1));
                // The label starts a block that also takes the if condition, shown as "echo 1;
                // $b". The backward goto makes that block's $b edge loop to itself.
                return new Statement[] { e0, label, e1, p.If(p.V("b"), new GotoStmt(p.Find("goto a;"), new Name("a"))), p.Echo(p.I(7)) };
            }, "echo 0; -> echo 1; $b, echo 1; $b -> echo 7; [NOT $b], echo 1; $b -> echo 1; $b [$b]");
            // if: removed empty blocks keep their conditions
            yield return Case("<?php if ($a) { } echo 7;",
                p => new Statement[] { p.If(p.V("a"), p.Block()), p.Echo(p.I(7)) },
                "$a -> echo 7; [NOT $a], $a -> echo 7; [$a]");
            // The inner if without an else is expected to send NOT $b straight to echo 7;, with no
            // block between.
            yield return Case("<?php if ($a) { if ($b) { echo 1; } } echo 7;",
                p => new Statement[] { p.If(p.V("a"), p.Block(p.If(p.V("b"), p.Block(p.Echo(p.I(1)))))), p.Echo(p.I(7)) },
                "$a -> $b [$a], $a -> echo 7; [NOT $a], $b -> echo 1; [$b], $b -> echo 7; [NOT $b], echo 1; -> echo 7;");
            yield return Case("<?php if ($a) { echo 1; } elseif ($b) { echo 2; } else { echo 3; }", p =>
            {
                var a = p.V("a"); var t1 = p.Block(p.Echo(p.I(1))); var b = p.V("b"); var t2 = p.Block(p.Echo(p.I(2))); var t3 = p.Block(p.Echo(p.I(3)));
                // The else is a ConditionalStmt with a null condition. Nothing follows the if, so
                // every branch ends at the empty block #5.
                return new Statement[] { new IfStmt(default(Span), new List<ConditionalStmt> { new ConditionalStmt(a.Span, a, t1), new ConditionalStmt(b.Span, b, t2), new ConditionalStmt(t3.Span, null, t3) }) };
            }, "$a -> echo 1; [$a], $a -> $b [NOT $a], echo 1; -> #5, $b -> echo 2; [$b], $b -> echo 3; [NOT $b], echo 2; -> #5, echo 3; -> #5");
        }

        [Theory]
        [MemberData(nameof(Graphs))]
        public void GraphHasTheEdgesAndDeadBlocksOfTheCode(string code, object build, string edges, string dead)
        {
            var php = new Php(code);
            // MemberData passes the builder as object, so it is cast back before building the
            // file.
            var graph = ControlFlowGraph.Construct(php.File(((Func<Php, Statement[]>)build)(php)));
            var warnings = new List<Warning>();
            // RemoveDeadCode is expected to return true exactly when the case names dead blocks.
            Assert.Equal(dead != "", graph.RemoveDeadCode(warningSink: new ActionWarningSink(warnings.Add)));
            Assert.Equal(edges, Edges(graph, php));
            Assert.Equal(dead, string.Join(", ", graph.DeadBlocks.Select(b => Text(b, php))));
            // One warning is expected per dead block that has statements, at its first statement's
            // span; empty dead blocks raise none.
            Assert.Equal(graph.DeadBlocks.Where(b => b.Statements.Any()).Select(b => b.Statements[0].Span), warnings.Select(w => w.Span));
        }

        public static IEnumerable<object[]> Dominators()
        {
            // Entries read "block: immediate dominator {frontier}", and the first block is shown
            // as its own dominator. The back edge puts $i into its own frontier and into that of
            // $i++. Both assignments to $b have $i++ in their frontier, where the branches join.
            yield return new object[] { "<?php $i = 0; while ($i) { if ($a) { $b = 1; } else { $b = 2; } $i++; } echo $b;", (Func<Php, Statement[]>)(p =>
            {
                var init = p.Stmt(p.Set(p.V("i"), p.I(0))); var i = p.V("i");
                var body = p.Block(p.If(p.V("a"), p.Block(p.Stmt(p.Set(p.V("b"), p.I(1)))), p.Block(p.Stmt(p.Set(p.V("b"), p.I(2))))), p.Stmt(p.Inc(p.V("i"))));
                return new Statement[] { init, p.While(i, body), p.Echo(p.V("b")) };
            }), "$i = 0: $i = 0 {}, $i: $i = 0 {$i}, $a: $i {$i}, $b = 1: $a {$i++}, $b = 2: $a {$i++}, $i++: $a {$i}, echo $b;: $i {}" };
            // a removed dead block no longer counts as a predecessor of the join
            yield return new object[] { "<?php if ($a) { echo 1; } if (false) { echo 2; } echo 7;", (Func<Php, Statement[]>)(p =>
                new Statement[] { p.If(p.V("a"), p.Block(p.Echo(p.I(1)))), p.If(p.B(false), p.Block(p.Echo(p.I(2)))), p.Echo(p.I(7)) }),
                "$a: $a {}, echo 1;: $a {false}, false: $a {}, echo 7;: false {}" };
        }

        [Theory]
        [MemberData(nameof(Dominators))]
        public void DomTreeGivesImmediateDominatorsAndFrontiers(string code, object build, string expected)
        {
            var php = new Php(code);
            var graph = ControlFlowGraph.Construct(php.File(((Func<Php, Statement[]>)build)(php)));
            // Dead blocks are removed before the dominators are built, which is what the second
            // case depends on.
            graph.RemoveDeadCode();
            var tree = DomTreeBuilder.Build(graph);
            var frontiers = tree.BuildDomFrontiers();
            Assert.Equal(expected, string.Join(", ", graph.Blocks.Select(b =>
                Text(b, php) + ": " + Text(tree.GetIntermediateDominator(b), php) + " {" + string.Join(" ", frontiers.GetDomFrontiers(b).Select(f => Text(f, php))) + "}")));
        }

        [Fact]
        public void DomFrontiersOfAnOrderedGraphPassOverAnUnreachablePredecessor()
        {
            var php = new Php("<?php if ($a) { return; echo 1; } echo 7;");
            var graph = ControlFlowGraph.Construct(php.File(php.If(php.V("a"), php.Block(php.Return(), php.Echo(php.I(1)))), php.Echo(php.I(7))));
            // RemoveDeadCode is not called, so the unreachable echo 1; stays in the graph and is
            // listed last after ordering. Its frontier is empty, and echo 7;, which it falls into,
            // enters no frontier.
            graph.OrderNodes();
            var frontiers = DomTreeBuilder.Build(graph).BuildDomFrontiers();
            Assert.Equal("$a {}, return; {#3}, echo 7; {#3}, #3 {}, echo 1; {}", string.Join(", ", graph.Blocks.Select(b =>
                Text(b, php) + " {" + string.Join(" ", frontiers.GetDomFrontiers(b).Select(f => Text(f, php))) + "}")));
        }

        private static object[] Case(string code, Func<Php, Statement[]> build, string edges, string dead = "")
        {
            // An empty dead string means the case expects no dead blocks.
            return new object[] { code, build, edges, dead };
        }

        private static JumpStmt Jump(Php p, string keyword, JumpStmt.Types type, int? level = null)
        {
            var at = p.Find(keyword);
            // Without a level the jump has no expression. Otherwise the level becomes an
            // integer-literal expression, for example 2 in "break 2".
            return new JumpStmt(at, type, level == null ? null : p.I(level.Value));
        }

        /// <summary>
        /// The throw's span runs from the keyword to its expression.
        /// </summary>
        private static ThrowStmt Throw(Php p, Expression e) { return new ThrowStmt(p.Around("throw", e, e), e); }

        private static CatchItem Catch(Php p, string cls, DirectVarUse v, params Statement[] body)
        {
            // The catch has no span of its own; the class name is wrapped as a generic qualified
            // name.
            return new CatchItem(default(Span), new GenericQualifiedName(new QualifiedName(new Name(cls))), v, body.ToList());
        }

        private static ForStmt For(Expression init, Expression cond, Expression action, Statement body)
        {
            // A missing part gives an empty list, so For(null, null, null, ...) builds for (;;).
            Func<Expression, List<Expression>> list = e => e == null ? new List<Expression>() : new List<Expression> { e };
            return new ForStmt(default(Span), list(init), list(cond), list(action), body);
        }

        /// <summary>The statements' text, or #index for an empty block.</summary>
        private static string Text(BasicBlock b, Php php)
        {
            // Each statement is rendered as its own source text, taken from its span in the unit.
            return b.Statements.Any() ? string.Join(" ", b.Statements.Select(s => s.GetSource(php.Unit))) : "#" + b.Index;
        }

        /// <summary>The live edges in the order of the blocks, each with its condition.</summary>
        private static string Edges(ControlFlowGraph graph, Php php)
        {
            // Edges are listed block by block in the order of graph.Blocks, skipping dead edges.
            // Each branch edge shows its condition in brackets, with NOT when negated.
            return string.Join(", ", graph.Blocks.SelectMany(b => b.Next.Where(e => !e.IsDeadEdge).Select(e => Text(b, php) + " -> " + Text(e.Target, php) +
                (e.HasBranchExpression ? " [" + (e.Negation ? "NOT " : "") + e.BranchExpression.GetSource(php.Unit) + "]" : ""))));
        }
    }
}
