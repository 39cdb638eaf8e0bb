/*
 * Debug hook: Conditional("DEBUG") removes its calls from builds without DEBUG.
 */
using System.Diagnostics;

namespace PHP.ControlFlow.Framework.Tables
{
	internal static class TypeTablesAssert
	{
		[Conditional("DEBUG")]
		internal static void Invariants(ITypedElement element)
		{
		}
	}
}
