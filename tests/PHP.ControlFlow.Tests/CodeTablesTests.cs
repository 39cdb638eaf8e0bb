/*
 * Loads hand-built syntax trees of two files into CodeTables through UpdateAST and checks what the
 * tables then give for types, functions and global constants. a.php puts a class, a function and a
 * constant inside namespace A\B. b.php declares a global class, three functions and a constant.
 * The tests expect name lookups to ignore case and wildcards to match the whole qualified name.
 * They also expect a constant declared twice to become unknown, and a file update or removal to
 * drop that file's declarations while raising removal events in a fixed order. Each test starts
 * from fresh tables, so no state passes between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core;
using PHP.Core.AST;
using Xunit;

namespace PHP.ControlFlow.Tests
{
    public class CodeTablesTests
    {
        /// <summary>
        /// Text of a.php. Every fragment passed to Find below must occur in it, including the
        /// replacement texts that the update tests pass in.
        /// </summary>
        const string A = "<?php namespace A\\B { class Item {} function getName() {} const LIMIT = 10; }";
        /// <summary>
        /// Text of b.php. FileB builds only those of getAge, getId and forget whose "function
        /// name(" occurs in the given text.
        /// </summary>
        const string B = "<?php class Item {} function getAge() {} function getId() {} function forget() {} const NAME = 'n';";

        /// <summary>a.php: declarations inside namespace A\B, built as a parser would (each names its NamespaceDecl).</summary>
        static GlobalCode FileA(string code = A, string function = "getName", int limit = 10)
        {
            var php = new Php(code);
            var body = new List<Statement>();
            var ns = new NamespaceDecl(php.Find("namespace A\\B"), new QualifiedName(new[] { "A", "B" }, false, true), body);
            // The class is built only if the text declares it. So the replacement text in the
            // update test gives an a.php without Item.
            if (code.Contains("class Item"))
                body.Add(new TypeDecl(php.Find("class Item {}"), php.Unit, PhpMemberAttributes.None, new Name("Item"), ns, null, new List<GenericQualifiedName>(), new List<TypeMemberDecl>()));
            // Both the function and the constant get ns, which is what places them under A\B in
            // the tables.
            body.Add(Function(php, function, ns));
            body.Add(Const(php, "LIMIT", ns, () => php.I(limit)));
            // The namespace declaration is the only top-level statement of the file.
            return php.File(ns);
        }

        static GlobalCode FileB(string code = B, string constant = "NAME")
        {
            var php = new Php(code);
            var item = php.Class("Item");
            // With the text "<?php class Item {} function getAge() {} const OTHER = 'n';" only
            // getAge passes the filter, so that file has one function.
            var functions = new[] { "getAge", "getId", "forget" }.Where(f => code.Contains("function " + f + "(")).Select(f => Function(php, f, null)).ToList();
            // The class always comes first, then the functions, then the constant, whatever text
            // is given.
            return php.File(new Statement[] { item }.Concat(functions).Concat(new[] { Const(php, constant, null, () => php.S("n")) }).ToArray());
        }

        static FunctionDecl Function(Php php, string name, NamespaceDecl ns)
        {
            // The span is found from "function name() {}", so every name used here must appear in
            // the text with exactly that empty parameter list and body.
            return new FunctionDecl(php.Find("function " + name + "() {}"), php.Unit, new Name(name), ns, new Signature(false, new List<FormalParam>()), new List<Statement>(), null);
        }

        static GlobalConstDeclList Const(Php php, string name, NamespaceDecl ns, Func<Expression> value)
        {
            // One span serves both the declaration list and its single constant.
            var span = php.Find("const " + name);
            return new GlobalConstDeclList(span, new List<GlobalConstantDecl> { new GlobalConstantDecl(span, new VariableName(name), ns, value()) });
        }

        static CodeTables Tables()
        {
            // Afterwards the tables hold two classes named Item, four functions (A\B\getName,
            // getAge, getId, forget) and two constants (A\B\LIMIT = 10 and NAME = 'n').
            var tables = new CodeTables(new CodeTablesSettings());
            tables.UpdateAST("a.php", FileA());
            tables.UpdateAST("b.php", FileB());
            return tables;
        }

        static string[] Names(IEnumerable<FunctionDecl> functions)
        {
            // Sorting makes the expected arrays independent of the order the tables return.
            return functions.Select(f => f.Name.Value).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void DeclarationsOfTwoFilesAreFoundByQualifiedNameAndWildcard()
        {
            var tables = Tables();

            Assert.Equal(new[] { "a.php", "b.php" }, tables.Files.Select(f => f.ToString()).OrderBy(n => n));
            // The mixed-case "a\b\ITEM" is expected to find the class inside A\B, whose namespace
            // name starts with A.
            Assert.Equal("A", tables.GetType(Php.Name("a\\b\\ITEM")).Single().Namespace.QualifiedName.Namespaces[0].Value);
            // An unqualified name finds only b.php's Item, which has no namespace declaration.
            Assert.Null(tables.GetType(Php.Name("item")).Single().Namespace);
            Assert.Equal(new[] { "getName" }, Names(tables.GetFunction(Php.Name("A\\b\\GETNAME"))));
            // An unqualified name is not expected to fall back to the function declared in A\B.
            Assert.Empty(tables.GetFunction(Php.Name("getName")));
            // getName is missing from the result because its full name A\B\getName does not start
            // with "get".
            Assert.Equal(new[] { "getAge", "getId" }, Names(tables.GetFunctions("get*")));
            Assert.Equal(2, tables.GetTypes("*Item").Count());
            var limit = tables.GetGlobalConstant(Php.Name("A\\B\\LIMIT"));
            // The type and the value are compared together as one tuple.
            Assert.Equal((PhpTypeCode.Integer, (object)10), (limit.Type, limit.Value));
            var name = tables.GetGlobalConstant(Php.Name("NAME"));
            Assert.Equal((PhpTypeCode.String, (object)"n"), (name.Type, name.Value));
        }

        [Theory]
        [InlineData("get*", "getAge getId")]
        [InlineData("get?d", "getId")]
        [InlineData("*get*", "forget getAge getId getName")]   // '*' spans namespaces too
        [InlineData("A\\B\\*", "getName")]
        [InlineData("a\\b\\GET*", "getName")]   // case is ignored, as PHP does for these names
        [InlineData("get", "")]      // the whole name must match
        [InlineData("g.tId", "")]    // '.' stands for itself
        public void WildcardMatchesWholeQualifiedNames(string wildcard, string expected)
        {
            // Matches are joined sorted and separated by spaces; an empty expected string means no
            // function matches.
            Assert.Equal(expected, string.Join(" ", Names(Tables().GetFunctions(wildcard))));
        }

        [Theory]
        [InlineData("true", PhpTypeCode.True, true)]
        [InlineData("FALSE", PhpTypeCode.False, false)]
        [InlineData("Null", PhpTypeCode.Null, null)]
        [InlineData("UNDECLARED", PhpTypeCode.Unknown, null)]
        [InlineData("LIMIT", PhpTypeCode.Unknown, null)]   // declared only inside A\B
        public void GlobalConstantsTrueFalseNullAndUnknown(string name, PhpTypeCode type, object value)
        {
            var constant = Tables().GetGlobalConstant(Php.Name(name));
            // HasValue is expected to be true exactly when the expected value is not null. So the
            // Null constant, like an unknown one, has no value.
            Assert.Equal((type, value, value != null), (constant.Type, constant.Value, constant.HasValue));
        }

        [Fact]
        public void AConstantDeclaredInTwoFilesIsUnknown()
        {
            var tables = Tables();
            // c.php declares NAME a second time with the same value 'n', yet the constant is
            // expected to turn unknown.
            tables.UpdateAST("c.php", FileB("<?php class Item {} const NAME = 'n';"));
            Assert.Equal(PhpTypeCode.Unknown, tables.GetGlobalConstant(Php.Name("NAME")).Type);
        }

        [Fact]
        public void UpdateReplacesAFilesDeclarationsAndRemoveDropsThemRaisingEvents()
        {
            var tables = Tables();
            // Every removal event appends to this one list, so the assertions check the order in
            // which the events are raised.
            var removed = new List<string>();
            tables.OnFileRemoved += f => removed.Add("file " + f);
            tables.OnFunctionRemoved += f => removed.Add("function " + f.Name);
            tables.OnTypeRemoved += t => removed.Add("type " + t.Name);
            tables.OnGlobalConstantRemoved += c => removed.Add("const " + c.Name);

            tables.UpdateAST("a.php", FileA("<?php namespace A\\B { function getName() {} const LIMIT = 20; }", limit: 20));

            // An update raises the file event first, then events for each old function, type and
            // constant. getName is reported removed even though the new text declares it again.
            Assert.Equal(new[] { "file a.php", "function getName", "type Item", "const LIMIT" }, removed);
            Assert.Empty(tables.GetType(Php.Name("A\\B\\Item")));
            Assert.Single(tables.GetFunction(Php.Name("A\\B\\getName")));
            Assert.Equal(20, tables.GetGlobalConstant(Php.Name("A\\B\\LIMIT")).Value);
            // Replacing a file keeps the number of files at two.
            Assert.Equal(2, tables.Files.Count());

            removed.Clear();
            tables.RemoveAST("a.php");

            // No type event is raised this time, because the updated a.php no longer declares
            // Item.
            Assert.Equal(new[] { "file a.php", "function getName", "const LIMIT" }, removed);
            Assert.Empty(tables.GetFunction(Php.Name("A\\B\\getName")));
            Assert.Equal(PhpTypeCode.Unknown, tables.GetGlobalConstant(Php.Name("A\\B\\LIMIT")).Type);
            Assert.Equal(new[] { "b.php" }, tables.Files.Select(f => f.ToString()));
            // Removing a file that is not loaded is expected to throw.
            Assert.Throws<InvalidOperationException>(() => tables.RemoveAST("a.php"));
        }

        [Fact]
        public void DuplicateDeclarationsAcrossFilesAreAllKeptAndDroppedPerFile()
        {
            var tables = Tables();
            // c.php declares OTHER rather than NAME, so NAME keeps a single declaration and stays
            // known.
            tables.UpdateAST("c.php", FileB("<?php class Item {} function getAge() {} const OTHER = 'n';", "OTHER"));
            Assert.Equal(2, tables.GetFunction(Php.Name("getAge")).Count());
            Assert.Equal(2, tables.GetType(Php.Name("Item")).Count());

            // Reloading b.php must replace its entries; the count of getAge stays 2 and does not
            // rise to 3.
            tables.UpdateAST("b.php", FileB());   // same names again in the same file
            Assert.Equal(2, tables.GetFunction(Php.Name("getAge")).Count());
            Assert.Equal("n", tables.GetGlobalConstant(Php.Name("NAME")).Value);

            tables.RemoveAST("c.php");
            // The getAge left after c.php goes is expected to be the very object listed in b.php's
            // file entry.
            Assert.Same(tables.Files.Single(f => f.ToString() == "b.php").Functions.Single(f => f.Name.Value == "getAge"), tables.GetFunction(Php.Name("getAge")).Single());
            Assert.Single(tables.GetType(Php.Name("Item")));
        }
    }
}
