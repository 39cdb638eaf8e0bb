namespace PHP.ControlFlow.Framework.Phil
{
    using PHP.Core.AST;

    /// <summary>
    /// The info object is stored on the AST node under a single private key, so a variable use and
    /// a list share one property slot.
    /// </summary>
    public static class PhilAstAnnotations
    {
        private static readonly object varLikeConstructInfoKey = new object();

        public static VarLikeConstructInfo GetVarLikeConstructInfo(this VarLikeConstructUse x)
        {
            return (VarLikeConstructInfo)x.Properties.GetProperty(PhilAstAnnotations.varLikeConstructInfoKey);
        }

        /// <summary>
        /// Gets value that indicates whether the whole expression can be assigned to.
        /// Returns list of variables that can be assigned to
        /// </summary>
        public static ICanBeAssignedInfo GetICanBeAssignedTo(this Expression e)
        {
            // For a ListEx, this returns the ListExInfo stored by SetICanBeAssignedTo. For other
            // expressions the cast succeeds only if the stored object implements
            // ICanBeAssignedInfo.
            return (ICanBeAssignedInfo)e.Properties.GetProperty(PhilAstAnnotations.varLikeConstructInfoKey);
        }

        internal static void SetVarLikeConstructInfo(this VarLikeConstructUse x, VarLikeConstructInfo info)
        {
            x.Properties.SetProperty(varLikeConstructInfoKey, info);
        }

        internal static void SetICanBeAssignedTo(this ListEx listEx, ICanBeAssignedInfo info)
        {
            listEx.Properties.SetProperty(varLikeConstructInfoKey, info);
        }
    }
}
