/*
 * Holds serializable options for code tables: a list of type codes called implicit-null types,
 * which falls back to a built-in default list when unset, and a flag for initializing field type
 * infos.
 */
namespace PHP.ControlFlow.Framework.Tables
{
    using PHP.ControlFlow.Framework.TypeAnalysis;
    using System;
    using System.ComponentModel;


    [Serializable]
    sealed public class CodeTablesSettings
    {
        static readonly PhpTypeCode[] DefaultImplicitNullTypes = new PhpTypeCode[]
        {
            PhpTypeCode.UnknownObject, 
            PhpTypeCode.Object, 
            PhpTypeCode.String, 
            PhpTypeCode.PhpArray, 
            PhpTypeCode.PhpCallable, 
            PhpTypeCode.PhpResource 
        };

        public CodeTablesSettings()
        {
            this.InitFieldTypeInfos = false;
            this.ImplicitNullTypes = null;
        }

        /// <summary>
        /// Setting null, as the constructor does, makes the getter return the shared static
        /// DefaultImplicitNullTypes array itself, which matches the attribute's null default.
        /// </summary>
        [DefaultValue(null)]
        public PhpTypeCode[] ImplicitNullTypes { get { return implicitNullTypes ?? DefaultImplicitNullTypes; } set { implicitNullTypes = value; } }
        PhpTypeCode[] implicitNullTypes;

        [DefaultValue(false)]
        public bool InitFieldTypeInfos { get; set; }
    }
}
