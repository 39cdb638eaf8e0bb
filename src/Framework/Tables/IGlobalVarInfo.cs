namespace PHP.ControlFlow.Framework.Tables {
    /// <summary>
    /// Type information of a global variable: its inferred type and the type expected of it.
    /// </summary>
    public interface IGlobalVarInfo : ITypedElement {
    }
}
