/*
 * Pairs an element's type with its expected type, and declares a handler type for element removal.
 */
using System;
using PHP.ControlFlow.Framework.TypeAnalysis;

namespace PHP.ControlFlow.Framework.Tables {
    public interface ITypedElement {
        ExTypeInfoData Type { get; }

        ExTypeInfoData ExpectedType { get; }
    }
    
    public delegate void RemovedEventHandler<TElement>(TElement e);
}
