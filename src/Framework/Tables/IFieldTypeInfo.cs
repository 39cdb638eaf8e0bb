namespace PHP.ControlFlow.Framework.Tables {
    /// <summary>
    /// Type information of a class field: its inferred type and the type its doc comment expects.
    /// </summary>
    public interface IFieldTypeInfo : ITypedElement {
    }
}
