namespace PHP.ControlFlow.Analyses
{
    /// <summary>
    /// Kinds of warnings reported by the analyses.
    /// </summary>
    public enum AnalysisWarnings
    {
        /// <summary>
        /// Member names match the resource keys in Warnings, so the message text can be looked up
        /// by name.
        /// </summary>
        UninitializedVarUse,
        DeadCode,
        TypeMismatch,
        ReturnTypeMismatch,
        FunctionParameterTypeMismatch,
        DereferencingNull,
        DereferencingScalar,
        MissingMandatoryParameters,
        NotAllPathsReturnForNonVoidFunction,
        AddingStrings,
        UnusedVariable,
        ArrayIndexMustBeStringOrInteger,
        CannotUseScalarAsArray,
        ScalarWithArraySubscript,
        ListExWithoutArrayAsRValue,
        CannotBePassedAsReference,
        NoExitPoint,
    }

    /// <summary>
    /// Interface that receives reported <see cref="Warning"/> instances.
    /// </summary>
    public interface IWarningSink
    {
        /// <summary>
        /// Add the warning to the warning list.
        /// </summary>
        void Report(Warning warning);
    }
}
