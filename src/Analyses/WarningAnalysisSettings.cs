namespace PHP.ControlFlow.Analyses
{
    using System;

    /// <summary>
    /// Settings for warning analysis.
    /// </summary>
    [Serializable]
    public class WarningAnalysisSettings
    {
        /// <summary>
        /// These defaults match the DefaultValue attributes on each property. Keep the two in step
        /// when either changes.
        /// </summary>
        public WarningAnalysisSettings()
        {
            this.AssumeEmptyReturnReturnsNull = true;
            this.AssumeEmptyReturnReturnsDefaultValue = true;
            this.IgnoreUnusedParameters = true;
            this.IgnoreUnusedCatchVariables = true;
            this.MustBeTypeMismatchAnalysis = true;
            this.NoUnusedVariablesForOverrideableMethods = true;
            this.ImplicitBoolConversions = true;
            // Kept false by default so the linearized data stays available after analysis.
            this.FreeRoutineContexts = false;
        }

        /// <summary>
        /// Gets or sets whether a type mismatch is reported only when the types must mismatch
        /// (otherwise it is reported when they may mismatch).
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool MustBeTypeMismatchAnalysis { get; set; }

        /// <summary>
        /// Gets or sets whether analysis acknowledges implicit type cast to boolean and uses
        /// this 'coercion' in a way that instead of keeping 'value type' it returns 'boolean',
        /// for example: in binary operation '$x and $y' with $x = {1} and $y = {} (uninit)
        /// the result will be UNINIT instead of BOOL in contrast to ($x and $y = 1) which
        /// string result is BOOL and LONG
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool ImplicitBoolConversions { get; set; }

        /// <summary>
        /// Gets or sets whether unhandled warnings analysis of warnings of method
        /// that has only empty return statements should be reported as null or the
        /// context should be converted to uninitialized.
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool AssumeEmptyReturnReturnsNull { get; set; }

        /// <summary>
        /// Gets or sets whether unhandled warnings analysis of warnings of method
        /// that has only empty return statements should be reported as null or the
        /// context should be converted to uninitialized or the parameter declared
        /// default value (which is defaultValue).
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool AssumeEmptyReturnReturnsDefaultValue { get; set; }

        /// <summary>
        /// True option means that unused parameters will not be reported.
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool IgnoreUnusedParameters { get; set; }

        /// <summary>
        /// True option means that similar unused variable warnings in catch blocks will not be reported.
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool IgnoreUnusedCatchVariables { get; set; }

        /// <summary>
        /// True option means that similar unused variable warnings will not be reported in overrideable methods.
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public bool NoUnusedVariablesForOverrideableMethods { get; set; }

        /// <summary>
        /// Set true to analyses to free unusable temporary analysis info (Linearized DataFragments of blocks,...) memory.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public bool FreeRoutineContexts { get; set; }
    }
}
