/*
 * Holds the on/off switches of the type analysis as a serializable set of boolean properties; a
 * new instance has every switch on except AnnotateBasicBlocks and
 * AssumeIntegersDoNotChangeToDoubles.
 */
using System;
using System.ComponentModel;
using PHP.Core;
using PHP.Core.AST;
using PHP.ControlFlow.Framework;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    [Serializable]
    public sealed class TypeAnalysisSettings
    {
        /// <summary>
        /// DefaultValue attributes only describe defaults and assign nothing, so the constructor
        /// sets the same values itself; keep both in step when changing a default.
        /// </summary>
        public TypeAnalysisSettings()
        {
            this.WarningsAnalysis = true;
            this.FieldsAnalysis = true;
            this.GlobalVariablesAnalysis = true;
            this.AnnotateBasicBlocks = false;
            this.AssumeIntegersDoNotChangeToDoubles = false;
            this.BranchSensitiveAnalysis = true;
            this.NullIsImplicitForObjects = true;
        }

        [DefaultValue(true)]
        public bool NullIsImplicitForObjects { get; set; }

        [DefaultValue(true)]
        public bool BranchSensitiveAnalysis { get; set; }

        [DefaultValue(true)]
        public bool WarningsAnalysis { get; set; }

        [DefaultValue(true)]
        public bool FieldsAnalysis { get; set; }

        [DefaultValue(true)]
        public bool GlobalVariablesAnalysis { get; set; }

        [DefaultValue(false)]
        public bool AnnotateBasicBlocks { get; set; }

        [DefaultValue(false)]
        public bool AssumeIntegersDoNotChangeToDoubles { get; set; }
    }
}
