/*
 * Builds the syntax tree of a small PHP snippet by hand, runs two analysis drivers over it and
 * prints the warnings, the inferred return types and a DOT graph of one method's control flow. The
 * static driver reports each warning through a callback that fills a list. The type driver
 * annotates the tree it analyzes, so BuildTree is called once for each driver. Every span comes
 * from At and From, which search the Code text, so each string BuildTree looks for must occur in
 * Code after its anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core;
using PHP.Core.AST;
using PHP.Core.Text;

namespace PHP.ControlFlow.Example
{
    /// <summary>
    /// Does a caller's part: holds the text of a small PHP file, builds its tree with the PHP.Core
    /// constructors as a parser would, hands it to the library and prints what comes back.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The tree's spans are found by searching this text, so an edit here must keep every
        /// string searched for in BuildTree present and in the same order relative to its anchor.
        /// </summary>
        private const string Code = @"<?php
function total($n) {
    $unused = 1;
    $sum = 'ten' | $n;
    return $sum;
    echo 'never';
}

class Greeter {
    public function greet($name) {
        if ($name == '') return false;
        return 'Hello ' . $name;
    }
}
";

        /// <summary>
        /// Maps span positions back to line numbers and source text for the printed output.
        /// </summary>
        private static readonly SourceUnit Unit = new SourceUnit(Code);

        private static void Main()
        {
            // Warnings of the static analysis.
            var warnings = new List<Warning>();
            // The static driver gets no type tables and hands each warning to the list's Add
            // method.
            var staticDriver = AnalysisDriver.CreateStaticAnalysisDriver(warnings.Add, new ITypeTables[0]);
            staticDriver.UpdateAndAnalyze("example.php", BuildTree());
            Console.WriteLine("Warnings:");
            // Sorting by span start prints the warnings in source order, whatever order the driver
            // reports them in.
            foreach (var warning in warnings.OrderBy(w => w.Span.Start))
                Console.WriteLine("  line {0}: {1}", Unit.GetLineFromPosition(warning.Span.Start), warning.ToString(Unit));

            // Inferred return types of the type analysis; the analyses annotate the tree, so this
            // driver gets a tree of its own.
            var typeDriver = AnalysisDriver.CreateTypeAnalysisDriver();
            // UpdateAST registers the tree under the file name and returns the file that
            // AnalyzeFile then needs.
            var file = typeDriver.CodeTables.UpdateAST("example.php", BuildTree());
            typeDriver.AnalyzeFile(file);
            Console.WriteLine("Inferred return types:");
            foreach (var function in file.Functions)
                PrintReturnType(function.Name.Value, function.GetRoutineContext());
            MethodDecl greet = null;
            foreach (var type in file.Types)
                foreach (var method in type.Members.OfType<MethodDecl>())
                {
                    PrintReturnType(type.Name.Value + "::" + method.Name.Value, method.GetRoutineContext());
                    greet = method;
                }

            Console.WriteLine("Control flow graph of Greeter::greet:");
            Console.Write(greet.GetRoutineContext().FlowGraph.GetDotGraph(Unit));
        }

        private static void PrintReturnType(string name, RoutineContext ctx)
        {
            // The type is printed in its user form, resolved through the routine's type context.
            Console.WriteLine("  {0}: {1}", name, ctx.RoutineTypesInfo.InferredReturnType.ToUserString(ctx.TypeInfoContext));
        }

        /// <summary>The tree of <see cref="Code"/>, each node spanning its text.</summary>
        private static GlobalCode BuildTree()
        {
            // Anchors pick later occurrences: At("$n", "'ten'") finds the $n in the body rather
            // than the parameter, and the span of total ends at the first "}" after its header
            // because the body has no braces.
            var total = new FunctionDecl(From("function total", "}"), Unit, new Name("total"), null,
                new Signature(false, new List<FormalParam> { new FormalParam(At("$n"), "n", null, false, null, null) }),
                new List<Statement>
                {
                    new ExpressionStmt(At("$unused = 1;"), new ValueAssignEx(At("$unused = 1"), Operations.AssignValue,
                        new DirectVarUse(At("$unused"), new VariableName("unused")), new IntLiteral(At("1", "$unused"), 1))),
                    new ExpressionStmt(At("$sum = 'ten' | $n;"), new ValueAssignEx(At("$sum = 'ten' | $n"), Operations.AssignValue,
                        new DirectVarUse(At("$sum"), new VariableName("sum")),
                        new BinaryEx(At("'ten' | $n"), Operations.BitOr, new StringLiteral(At("'ten'"), "ten"),
                            new DirectVarUse(At("$n", "'ten'"), new VariableName("n"))))),
                    new JumpStmt(At("return $sum;"), JumpStmt.Types.Return, new DirectVarUse(At("$sum", "return"), new VariableName("sum"))),
                    new EchoStmt(At("echo 'never';"), new List<Expression> { new StringLiteral(At("'never'"), "never") })
                }, null);

            // Built apart because it is the body of the single branch of the if.
            var returnFalse = new JumpStmt(At("return false;"), JumpStmt.Types.Return, new BoolLiteral(At("false"), false));
            var greet = new MethodDecl(From("public function greet", "}"), PhpMemberAttributes.Public, new Name("greet"),
                new Signature(false, new List<FormalParam> { new FormalParam(At("$name"), "name", null, false, null, null) }),
                new List<Statement>
                {
                    new IfStmt(From("if (", "false;"), new List<ConditionalStmt>
                    {
                        new ConditionalStmt(From("if (", "false;"), new BinaryEx(At("$name == ''"), Operations.Equal,
                            new DirectVarUse(At("$name", "if ("), new VariableName("name")), new StringLiteral(At("''"), "")), returnFalse)
                    }),
                    new JumpStmt(At("return 'Hello ' . $name;"), JumpStmt.Types.Return, new ConcatEx(At("'Hello ' . $name"), new List<Expression>
                    {
                        new StringLiteral(At("'Hello '"), "Hello "), new DirectVarUse(At("$name", "'Hello '"), new VariableName("name"))
                    }))
                }, null);
            // The end marker "}\n}" matches the method's closing brace followed by the class's, so
            // the span ends on the class's brace.
            var greeter = new TypeDecl(From("class Greeter", "}\n}"), Unit, PhpMemberAttributes.None, new Name("Greeter"), null, null,
                new List<GenericQualifiedName>(), new List<TypeMemberDecl> { greet });

            // The root spans the whole text.
            return new GlobalCode(new Span(0, Code.Length), Unit, new List<Statement> { total, greeter });
        }

        /// <summary>The first <paramref name="text"/> at or after the first <paramref name="after"/>.</summary>
        private static Span At(string text, string after = "")
        {
            // The search for text starts where after begins, not where it ends; a missing after
            // gives -1, which IndexOf rejects with an exception.
            return new Span(Code.IndexOf(text, Code.IndexOf(after, StringComparison.Ordinal), StringComparison.Ordinal), text.Length);
        }

        /// <summary>From the first <paramref name="first"/> to the end of the next <paramref name="last"/>.</summary>
        private static Span From(string first, string last)
        {
            // The end is searched from the start of first, so From("if (", "false;") covers "if
            // ($name == '') return false;".
            Span start = At(first), end = At(last, first);
            return new Span(start.Start, end.End - start.Start);
        }
    }
}
