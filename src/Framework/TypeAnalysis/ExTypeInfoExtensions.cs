/*
 * Stores an expression's type info on the expression as a bitwise complement of its 64-bit data
 * and reads it back, and renders type info as readable text. ToUserString first joins the plain
 * type codes with '|'. Then, unless the info covers any object, it appends the qualified names of
 * the specific types resolved through the given context.
 */
namespace PHP.ControlFlow.Framework.TypeAnalysis
{
    using PHP.Core;
    using PHP.Core.AST;
    using System;
    using System.Text;

    public static class ExTypeInfoExtensions
    {
        public static void SetTypeInfo(this Expression ex, ExTypeInfo typeInfo)
        {
            // The stored value is the complement, and GetTypeInfo complements it again, so the two
            // calls must stay paired; a stored zero reads back as all 64 bits set.
            ex.TypeInfoValue = ~typeInfo.GetData().GetData();
        }

        public static ExTypeInfo GetTypeInfo(this Expression ex)
        {
            return new ExTypeInfo(new Fixed64BitVector(~ex.TypeInfoValue));
        }
        
        public static string ToUserString(this PhpTypeCode x)
        {
            if (x == PhpTypeCode.UnknownObject)
                return "Object";
            else
                return x.ToString();
        }

        public static string ToUserString(this ExTypeInfo info, TypeInfoContext ctx)
        {
            if (info.IsAnyType)
                return "Any Type";

            if (info.IsUninitialized)
                return "Uninitialized";

            StringBuilder sb = new StringBuilder();

            // When both False and True are present, they are printed once as "Boolean". For
            // example, {String, False, True} gives "String|Boolean".
            bool hasBoth = info.HasTypeCode(PhpTypeCode.False) && info.HasTypeCode(PhpTypeCode.True);

            bool first = true;
            foreach (var t in info.TypeCodes)
            {
                // Object is left out here, and specific classes are added by name in the second
                // loop.
                if (t == PhpTypeCode.Object) continue;
                if (hasBoth && t == PhpTypeCode.True) continue;

                if (!first)
                    sb.Append('|');
                sb.Append(hasBoth && t == PhpTypeCode.False ? "Boolean" : t.ToUserString());

                first = false;
            }

            if (info.IsAnyObject)
                return sb.ToString();

            foreach (var t in info.GetTypes(ctx))
            {
                if (!first)
                    sb.Append('|');
                sb.Append(t.QualifiedName.ToString());
                first = false;
            }

            return sb.ToString();
        }
    }
}
