/*
 * Checks reaching definitions from the def-use analysis. Each test builds a PHP function's tree
 * with the Php helper and runs the type analysis driver over a one-file program. It then reads
 * which definitions of a variable reach the start of the flow-graph block that holds a chosen
 * node. Cases gives the theory source text, a tree-building delegate, the variable and the
 * expected definition sources, and Reaching turns the result into sorted source snippets. A
 * separate fact checks that bit vectors with equal bits count as one hash-set key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.DefUse;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;
using Xunit;

namespace PHP.ControlFlow.Tests
{
    public class DefUseTests
    {
        [Fact]
        public void AssignmentsAndParameterReachTheReturn()
        {
            var php = new Php("<?php function f($a) { $b = 1; if ($a) { $b = 2; } return $b; }");
            // ret is assigned inside the argument list, so the return node is still built last,
            // after the nodes that come before it in the text, as the helper's left-to-right
            // cursor needs.
            var ret = default(JumpStmt);
            var f = php.Function("f", new[] { php.P("a") },
                php.Stmt(php.Set(php.V("b"), php.I(1))),
                php.If(php.V("a"), php.Block(php.Stmt(php.Set(php.V("b"), php.I(2))))),
                ret = php.Return(php.V("b")));
            // The if may be skipped, so both assignments reach the return; neither one kills the
            // other on every path.
            Assert.Equal(new[] { "$b = 1", "$b = 2" }, Reaching(php, f, ret, "b"));
            // A parameter's definition prints as its own span, so its source text is just "$a".
            Assert.Equal(new[] { "$a" }, Reaching(php, f, ret, "a"));
        }

        /// <summary>
        /// The delegate is typed as object because xUnit member-data rows are object arrays; the
        /// theory casts it back. Each delegate returns the function and the node whose block is
        /// inspected.
        /// </summary>
        public static IEnumerable<object[]> Cases()
        {
            // a definition in the loop body reaches the loop's condition
            yield return Case("<?php function g($n) { $i = 0; while ($i < $n) { $i = $i + 1; } return $i; }", p =>
            {
                var n = p.P("n"); var init = p.Stmt(p.Set(p.V("i"), p.I(0)));
                var cond = p.Bin(Operations.LessThan, p.V("i"), p.V("n"));
                var step = p.Stmt(p.Set(p.V("i"), p.Bin(Operations.Add, p.V("i"), p.I(1))));
                return Tuple.Create(p.Function("g", new[] { n }, init, p.While(cond, p.Block(step)), p.Return(p.V("i"))), (LangElement)cond);
            }, "i", "$i = $i + 1", "$i = 0");
            // a do-while at the start leads back to the start block, which still gets the parameter
            yield return Case("<?php function d($a) { do { $a = $a - 1; } while ($a); return $a; }", p =>
            {
                var a = p.P("a"); var set = p.Set(p.V("a"), p.Bin(Operations.Sub, p.V("a"), p.I(1)));
                var body = p.Block(p.Stmt(set)); var cond = p.V("a");
                // The do-while is built with the constructor rather than a helper, with a default
                // span; its condition is built after the body, which matches where "while ($a)"
                // sits in the text.
                return Tuple.Create(p.Function("d", new[] { a }, new WhileStmt(default(Span), WhileStmt.Type.Do, cond, body), p.Return(p.V("a"))), (LangElement)set);
            }, "a", "$a", "$a = $a - 1");
            // redefinition kills the parameter and the earlier assignment on every path
            yield return Case("<?php function h($a) { $a = 1; if ($a) { $a = 2; } else { $a = 3; } return $a; }", p =>
            {
                var a = p.P("a"); var s1 = p.Stmt(p.Set(p.V("a"), p.I(1))); var c = p.V("a");
                var ifs = p.If(c, p.Block(p.Stmt(p.Set(p.V("a"), p.I(2)))), p.Block(p.Stmt(p.Set(p.V("a"), p.I(3)))));
                var ret = p.Return(p.V("a"));
                return Tuple.Create(p.Function("h", new[] { a }, s1, ifs, ret), (LangElement)ret);
            }, "a", "$a = 2", "$a = 3");
            // an assignment that may not run (right operand of &&) kills nothing
            yield return Case("<?php function k($c) { $a = 1; $c && $a = 2; if ($c) { echo 1; } return $a; }", p =>
            {
                var c = p.P("c"); var s1 = p.Stmt(p.Set(p.V("a"), p.I(1)));
                // Operations.And makes the assignment the right operand of &&, so "$a = 2" is only
                // a possible definition and "$a = 1" still reaches the return, as the expected
                // list shows.
                var s2 = p.Stmt(p.Bin(Operations.And, p.V("c"), p.Set(p.V("a"), p.I(2))));
                var ifs = p.If(p.V("c"), p.Block(p.Echo(p.I(1)))); var ret = p.Return(p.V("a"));
                return Tuple.Create(p.Function("k", new[] { c }, s1, s2, ifs, ret), (LangElement)ret);
            }, "a", "$a = 1", "$a = 2");
        }

        [Theory]
        [MemberData(nameof(Cases))]
        public void DefinitionsReachingTheBlock(string code, object build, string variable, string[] expected)
        {
            var php = new Php(code);
            // The cast must match the delegate type that Case stores; any other signature fails at
            // run time with an InvalidCastException.
            var built = ((Func<Php, Tuple<FunctionDecl, LangElement>>)build)(php);
            Assert.Equal(expected, Reaching(php, built.Item1, built.Item2, variable));
        }

        [Fact]
        public void BitVectorsOfEqualContentsAreOneKey()
        {
            var a = new Framework.BitVector(10);
            var b = new Framework.BitVector(10);
            a[9] = b[9] = true;
            // Two separately created vectors with the same bit set count as one key, so equality
            // and hashing go by contents.
            Assert.Single(new HashSet<Framework.BitVector> { a, b });
        }

        /// <summary>
        /// Packs a row in the theory's parameter order; params lets the expected definitions follow
        /// the variable name.
        /// </summary>
        private static object[] Case(string code, Func<Php, Tuple<FunctionDecl, LangElement>> build, string variable, params string[] expected)
        {
            return new object[] { code, build, variable, expected };
        }

        /// <summary>
        /// The caller's route: analyze the file, take the routine's context and read the definitions
        /// of the variable at the start of the block that holds <paramref name="at"/>.
        /// </summary>
        private static string[] Reaching(Php php, FunctionDecl f, LangElement at, string variable)
        {
            var driver = AnalysisDriver.CreateTypeAnalysisDriver();
            // The function is wrapped in global code spanning the whole text and registered as
            // a.php; the routine context is read only after AnalyzeFile has run.
            driver.AnalyzeFile(driver.CodeTables.UpdateAST("a.php", php.File(f)));
            var du = f.GetRoutineContext().DefUseContext;
            // Single throws unless exactly one block of the flow graph lists the node among its
            // statements, so at must be a node the graph stores directly.
            var block = du.FlowGraph.Blocks.Single(b => b.Statements.Contains(at));
            // The variable is looked up by its name without "$"; each definition's element is
            // printed as source text and sorted ordinally, so the analysis's own order does not
            // matter.
            return block.GetDefinitionsAtTheBeginningOf(du.GetVarIndex(new VariableName(variable)), du)
                .Select(d => d.Element.GetSource(php.Unit)).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }
    }
}
