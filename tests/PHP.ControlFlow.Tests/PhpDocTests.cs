/*
 * Checks how PHPDoc tags turn into types. One fact builds, by hand, a namespace App holding class
 * Box and a function f. Box has a field tagged @var and a method tagged @param and @return. The
 * fact runs the type analysis driver with field type infos on and compares the printed parameter,
 * return and field types. A theory feeds single doc type strings through PHPDocHelper with a fixed
 * PHPDocContext, and a last fact checks that @param tags are matched by parameter name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Analyses.TypeAnalysis;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.Core;
using PHP.Core.AST;
using Xunit;

namespace PHP.ControlFlow.Tests
{
    public class PhpDocTests
    {
        /// <summary>
        /// The key comparer ignores case, so "foo\\Z" in the theory still starts with the alias
        /// Foo.
        /// </summary>
        static Dictionary<string, QualifiedName> Aliases()
        {
            // use X\Y as Foo;
            return new Dictionary<string, QualifiedName>(StringComparer.OrdinalIgnoreCase) { { "Foo", Php.Name("X\\Y") } };
        }

        static QualifiedName Namespace(params string[] parts)
        {
            // Unlike Php.Name, the two flags here are fixed at false and true, whatever the parts.
            return new QualifiedName(parts, false, true);
        }

        [Fact]
        public void RoutineParamReturnAndFieldVarTagsGiveTypesInTypeAnalysis()
        {
            var php = new Php("<?php namespace App { class Box { /** @var string[] */ public $items;"
                + " /** @param int|null $n @return self */ function m($n) { return $this->items; } }"
                + " /** @param Foo $a @return \\Closure */ function f($a) {} }", Aliases());
            // The body list is filled after the namespace node exists, so the class and the
            // function can take ns as their parent.
            var body = new List<Statement>();
            var ns = new NamespaceDecl(php.Find("namespace App"), Namespace("App"), body);
            var classSpan = php.Find("class Box");
            // One span, "public $items;", serves both the field list and its single field.
            var fieldSpan = php.Find("public $items;");
            var items = new FieldDeclList(fieldSpan, PhpMemberAttributes.Public,
                new List<FieldDecl> { new FieldDecl(fieldSpan, new VariableName("items"), null) }, new PHPDocBlock("/** @var string[] */"));
            // Moving the cursor to the signature makes P("n") take the "$n" there and not the one
            // in the doc comment before it; the Find of "function f(" does the same for "$a".
            php.Find("function m(");
            var n = php.P("n");
            var field = php.Field(php.V("this"), "items");
            // The doc text given to the node puts each tag on its own line, unlike the one-line
            // comment in Code.
            var m = php.MethodDecl("m", "/** @param int|null $n\n * @return self */", new[] { n }, php.Return(field));
            body.Add(new TypeDecl(classSpan, php.Unit, PhpMemberAttributes.None, new Name("Box"), ns, null, new List<GenericQualifiedName>(), new List<TypeMemberDecl> { items, m }));
            var fSpan = php.Find("function f(");
            var f = new FunctionDecl(fSpan, php.Unit, new Name("f"), ns, new Signature(false, new List<FormalParam> { php.P("a") }), new List<Statement>(),
                new PHPDocBlock("/** @param Foo $a\n * @return \\Closure */"));
            body.Add(f);

            // InitFieldTypeInfos is switched on through the settings; the field's expected type
            // below comes from its @var tag.
            var driver = AnalysisDriver.CreateTypeAnalysisDriver(new CodeTablesSettings { InitFieldTypeInfos = true }, new TypeAnalysisSettings());
            driver.AnalyzeFile(driver.CodeTables.UpdateAST("a.php", php.File(ns)));

            var mc = m.GetRoutineContext();
            var fc = f.GetRoutineContext();
            // Every expected type carries Null: int|null as written, self resolved to the
            // enclosing App\Box, string[] as PhpArray, the alias Foo as X\Y and \Closure as
            // PhpCallable.
            Assert.Equal(new[] { "Integer|Null", "Null|App\\Box", "PhpArray|Null", "Null|X\\Y", "PhpCallable|Null" }, new[] {
                mc.RoutineTypesInfo.GetParamTypeInfo(0, mc.TypeInfoContext).ToUserString(mc.TypeInfoContext),
                mc.RoutineTypesInfo.ReturnTypeHint.ToUserString(mc.TypeInfoContext),
                field.GetTypeInfo().ToUserString(mc.TypeInfoContext),
                fc.RoutineTypesInfo.GetParamTypeInfo(0, fc.TypeInfoContext).ToUserString(fc.TypeInfoContext),
                fc.RoutineTypesInfo.ReturnTypeHint.ToUserString(fc.TypeInfoContext) });
        }

        /// <summary>
        /// In namespace A, with "use X\Y as Foo", class A\Me, A\Known declared and string implying null.
        /// </summary>
        [Theory]
        [InlineData("int|null", "Integer Null")]
        [InlineData("INT|Double", "Double Integer")]        // any case
        [InlineData("true", "False True")]
        [InlineData("string", "Null String")]              // implied null
        [InlineData("string[]", "PhpArray")]
        [InlineData("\\Closure", "PhpCallable")]
        [InlineData("mixed", "any")]
        [InlineData("int|void", "any")]
        [InlineData("", "any")]
        [InlineData("self", "Object A\\Me")]
        [InlineData("Bar", "Object A\\Bar")]              // relative: into the current namespace
        [InlineData("\\Bar", "Object Bar")]               // fully qualified
        [InlineData("Foo", "Object X\\Y")]                // use alias
        [InlineData("foo\\Z", "Object X\\Y\\Z")]          // alias as the leading part
        [InlineData("\\Foo", "Object Foo")]               // no alias for a fully qualified name
        [InlineData("A\\Known", "Object A\\Known")]       // A\A\Known does not exist, A\Known does
        [InlineData("object|Bar", "Object UnknownObject")]
        public void DocTypeNamesMapAsTheTableSays(string doc, string expected)
        {
            // The context has namespace A, the Foo alias, String as the only type code listed, a
            // lookup that accepts only A\Known, and A\Me as the class for self.
            var ctx = new PHPDocContext(Aliases(), Namespace("A"), new[] { PhpTypeCode.String },
                name => name.Equals(Php.Name("A\\Known")), Php.Name("A\\Me"));
            // Empty pieces are dropped on split, so "" reaches the helper as an empty array, which
            // the table expects to read as any.
            var data = PHPDocHelper.GetExTypeInfoData(doc.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), ctx);
            // Type codes are sorted ordinally and class names follow in their given order, so
            // "Integer Null" does not depend on the order of the tags.
            var actual = data.IsAnyType ? "any"
                : string.Join(" ", data.TypeCodes.Select(c => c.ToString()).OrderBy(c => c, StringComparer.Ordinal).Concat(data.Types.Select(t => t.QualifiedName.ToString())));
            Assert.Equal(expected, actual);
        }

        [Fact]
        public void ParamTagIsFoundByTheParametersName()
        {
            var php = new Php("<?php function f($a, $b) {}");
            var doc = new PHPDocBlock("/** @param int $b\n * @param string $a */");
            // The tags are written b first, then a, so matching by position would give the
            // reverse; both P calls find the signature's variables because Find starts at the
            // beginning of the text.
            Assert.Equal(new[] { "string", "int" }, new[] { php.P("a"), php.P("b") }.Select(p => PHPDocHelper.GetParamTag(doc, p).TypeNamesArray.Single()));
        }
    }
}
