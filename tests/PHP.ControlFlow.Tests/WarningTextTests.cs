/*
 * Builds a small PHP function's syntax tree by hand, runs the static analysis over it, and checks
 * the exact warning text.
 */
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core.AST;
using Xunit;

namespace PHP.ControlFlow.Tests
{
    public class WarningTextTests
    {
        [Fact]
        public void UnusedVariableIsReportedWithItsText()
        {
            var php = new Php("<?php function f($a) { $x = 1; $b = $a + 1; return $b; }");
            // The hand-built tree mirrors the source text: $x is assigned but never read, while $a
            // and $b are read.
            var f = php.Function("f", new[] { php.P("a") },
                php.Stmt(php.Set(php.V("x"), php.I(1))),
                php.Stmt(php.Set(php.V("b"), php.Bin(Operations.Add, php.V("a"), php.I(1)))),
                php.Return(php.V("b")));
            var warnings = new List<Warning>();
            // Each warning is appended to the list through the callback.
            var driver = AnalysisDriver.CreateStaticAnalysisDriver(warnings.Add, new ITypeTables[0]);
            driver.AnalyzeFile(driver.CodeTables.UpdateAST("a.php", php.File(f)));
            // Only $x should be reported.
            Assert.Equal(new[] { "Variable [$x] is never used." }, warnings.Select(w => w.ToString(php.Unit)));
        }
    }
}
