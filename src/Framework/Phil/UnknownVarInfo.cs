using System;
using System.Collections.Generic;
using System.Linq;
using PHP.Core;
using PHP.ControlFlow.Framework.Tables;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Analyses;
using PHP.ControlFlow.Analyses.TypeAnalysis;

namespace PHP.ControlFlow.Framework.Phil
{
	#region Global vars

	/// <summary>
	/// A global variable use.
	/// </summary>
	public sealed class GlobalVarUseInfo : UnknownVarInfo
	{
		#region Construction

		private DirectVarUse globalVarUse;

		/// <summary>
		/// Creates a new instance of <see cref="GlobalVarUseInfo"/>.
		/// </summary>
		/// <param name="globalVarUse">A global variable use.</param>
		public GlobalVarUseInfo(DirectVarUse globalVarUse)
		{
			this.globalVarUse = globalVarUse;
		}

		#endregion

		/// <summary>
		/// Gets the <see cref="DirectVarUse"/>.
		/// </summary>
		public override VarLikeConstructUse AstElement { get { return globalVarUse; } }

		/// <summary>
		/// Gets <see cref="IGlobalVarInfo"/> that is associated with the identifier in global variable use.
		/// </summary>
		public IGlobalVarInfo GlobalVarInfo { get; private set; }

		/// <summary>
		/// Gets the type info of the variable use.
		/// </summary>
		/// <param name="ctx">The current context.</param>
		/// <returns>The type of the use.</returns>
		public override ExTypeInfo GetTypeInfo(StatementContext ctx)
		{
            // Data-flow facts for this routine take precedence; the declared global type is used
            // only while the flow analysis has no type for the use yet.
            var info = ctx.DataFlow.GetTypeInfo(globalVarUse, ctx.RoutineContext, false);
            if (!info.IsUninitialized) return info;

			// Without a loaded global, nothing is known, so the use is treated as any type rather
			// than failing.
			if (GlobalVarInfo == null) return ExTypeInfo.AnyType;

            return GlobalVarInfo.Type.GetTypeInfo(ctx.TypeInfoContext, ctx.TypeTables, true);
		}

		/// <summary>
		/// Gets the expected type of the variable use.
		/// </summary>
		/// <param name="ctx">The current context.</param>
		/// <returns>The expected type of the use.</returns>
		public override ExTypeInfo GetExpectedTypeInfo(StatementContext ctx)
		{
			// Both the global and its expected type may be absent; either case yields any type.
			if (GlobalVarInfo == null) return ExTypeInfo.AnyType;
			if (GlobalVarInfo.ExpectedType == null) return ExTypeInfo.AnyType;
			return GlobalVarInfo.ExpectedType.GetTypeInfo(ctx.TypeInfoContext, ctx.TypeTables, true);
		}

		/// <summary>
		/// A direct use always names exactly one local slot, so that slot is the only variable it
		/// must reference.
		/// </summary>
		public override IEnumerable<int> GetMustReferenceVars(StatementContext ctx, bool isRefAssignment) 
		{
			yield return globalVarUse.GetVarIndex(ctx.RoutineContext);
		}

		public override IEnumerable<int> GetMayReferenceVars(StatementContext ctx, bool isRefAssignment)
		{
			// A reference assignment rebinds this slot rather than writing through it, so no
			// aliased variable is affected.
			if (isRefAssignment) yield break;
			// For a plain write, every variable this slot currently points to may be changed too.
			foreach (var index in ctx.RoutineContext.PointsTo(globalVarUse.GetVarIndex(ctx.RoutineContext)))
				yield return index;
		}

		/// <summary>
		/// Loads <see cref="GlobalVarInfo"/> that is associated with the identifier in global variable use.
		/// </summary>
		public override void LoadTypeInfo(StatementContext ctx, VarLikeConstructInfo.Settings settings, bool lValue)
		{
			// Must run before the type getters and before assignment handling, or they fall back
			// to any type.
			GlobalVarInfo = ctx.TypeTables.GelGlobalVar(ctx.GetTablesContext(), globalVarUse.VarName);
		}

        public override void HandleAssignment(Expression rvalue, ExTypeInfo rvalueType, StatementContext ctx, bool isRefAssignment)
        {
            // The base handling runs first; the local flow type and then the per-file inferred
            // global type are updated after it.
            base.HandleAssignment(rvalue, rvalueType, ctx, isRefAssignment);

            // Data flow can be absent here, unlike in the getter above, which dereferences it
            // unconditionally.
            if (ctx.DataFlow != null)
                ctx.DataFlow.SetTypeInfo(globalVarUse, ctx.RoutineContext, rvalueType);

            if (GlobalVarInfo == null) return;
            
            // Only wrapped globals carry a per-file inferred type; other global infos are left
            // unchanged.
            var wrapper = GlobalVarInfo as GlobalVarInfoWrapper;
            if (wrapper == null) return;

            // The assigned type is merged into what was inferred for this file, so the inferred
            // type only widens over successive assignments.
            var inferredType = wrapper.GlobalVarInfo.GetInferredTypeFor(ctx.File);
            wrapper.GlobalVarInfo.SetInferredType(ctx.File, inferredType.Merge(rvalueType, ctx.TypeInfoContext));
        }

	}
	#endregion

	#region Local vars

	/// <summary>
	/// A variable use.
	/// </summary>
	public class LocalVarInfo : UnknownVarInfo
	{
		public LocalVarInfo()
		{

		}
	}

	/// <summary>
	/// A variable use that is not known at compile time.
	/// </summary>
	public sealed class IndirectLocalVarInfo : LocalVarInfo
	{
		/// <summary>
		/// The name is computed at run time, so any local of the routine may be the one written.
		/// </summary>
		public override IEnumerable<int> GetMayReferenceVars(StatementContext ctx, bool isRefAssignment)
		{
			for (int i = 0; i < ctx.RoutineContext.VarsCount; i++)
			{
				yield return i;
			}
		}
	}

	/// <summary>
	/// A variable use that is known at compile time.
	/// </summary>
	public sealed class DirectLocalVarInfo : LocalVarInfo
	{
		#region Construction

		private DirectVarUse varUse;
		private ExTypeInfo typeInfo = ExTypeInfo.AnyType;

		/// <summary>
		/// Creates a new instance of <see cref="DirectLocalVarInfo"/>.
		/// </summary>
		/// <param name="x">The variable use.</param>
		public DirectLocalVarInfo(DirectVarUse x)
		{
			this.varUse = x;
		}

		#endregion

		/// <summary>
		/// Gets variable use.
		/// </summary>
		public override VarLikeConstructUse AstElement
		{
			get
			{
				return varUse;
			}
		}

		public int GetVarIndex(RoutineContext ctx) {
			return varUse.GetVarIndex(ctx);
		}

		/// <summary>
		/// Gets local variable type info.
		/// </summary>
		/// <param name="ctx">The current context.</param>
		/// <returns>The variable's type.</returns>
		public override ExTypeInfo GetTypeInfo(StatementContext ctx)
		{
			// Stays any type until the type info is loaded; it is not refreshed by assignments
			// made through this object.
			return typeInfo;
		}

		/// <summary>
		/// Loads the <see cref="LocalVarInfo"/>.
		/// </summary>
		public override void LoadTypeInfo(StatementContext ctx, VarLikeConstructInfo.Settings settings, bool lValue)
		{
			// The lValue flag is passed through so the flow analysis can answer differently for a
			// write target than for a read.
			typeInfo = ctx.DataFlow.GetTypeInfo(varUse, ctx.RoutineContext, lValue);
		}

		public override IEnumerable<int> GetMustReferenceVars(StatementContext ctx, bool isRefAssignment) {
			yield return varUse.GetVarIndex(ctx.RoutineContext);
		}


		public override IEnumerable<int> GetMayReferenceVars(StatementContext ctx, bool isRefAssignment)
		{
			if (isRefAssignment) yield break;
			foreach (var index in ctx.RoutineContext.PointsTo(varUse.GetVarIndex(ctx.RoutineContext)))
				yield return index;
		}
	}


	/// <summary>
	/// Represents the "$this" variable use (not to be mistaken with the "$this" property use).
	/// </summary>
	public sealed class ThisVarInfo : LocalVarInfo
	{

		/// <summary>
		/// Gets "$this" variable type.
		/// </summary>
		/// <param name="ctx">The current context.</param>
		/// <returns>The variable's type.</returns>
		public override ExTypeInfo GetTypeInfo(StatementContext ctx)
		{
			return ctx.RoutineContext.RoutineTypesInfo.ThisVariableType;
		}

		/// <summary>
		/// Loads the <see cref="LocalVarInfo"/>.
		/// </summary>
		public override void LoadTypeInfo(StatementContext ctx, VarLikeConstructInfo.Settings settings, bool lValue)
		{
		}

		public override IEnumerable<int> GetMayReferenceVars(StatementContext ctx, bool isRefAssignment)
		{
			// Writes to "$this" are not tracked as aliasing any other local.
			return EmptyIntArray;
		}
	}

	#endregion

	#region Auto global vars

	/// <summary>
	/// An auto global variable used.
	/// </summary>
	public sealed class AutoGlobalVarInfo : UnknownVarInfo
	{

	}

	#endregion

	#region Field uses

	/// <summary>
	/// An object field use.
	/// </summary>
	public abstract class FieldUseInfo : UnknownVarInfo
	{
		/// <summary>
		/// Creates a new instance of <see cref="FieldUseInfo"/>.
		/// </summary>
		/// <param name="isMemberOf">The referenced item.</param>
		public FieldUseInfo(Expression isMemberOf)
		{
			IsMemberOf = isMemberOf;
		}

		/// <summary>
		/// Gets the referenced object.
		/// </summary>
		public Expression IsMemberOf { get; private set; }


	}

	public sealed class IndirectFieldUseInfo : FieldUseInfo
	{
		public IndirectFieldUseInfo(Expression isMemberOf)
			: base(isMemberOf)
		{
		}
	}

	/// <summary>
	/// An object field use.
	/// </summary>
	public sealed class DirectFieldUseInfo : FieldUseInfo
	{
		/// <summary>
		/// Creates a new instance of <see cref="FieldUseInfo"/>.
		/// </summary>
		/// <param name="isMemberOf">The referenced item.</param>
		/// <param name="fieldAccess">The translated item.</param>
        public DirectFieldUseInfo(Expression isMemberOf, DirectVarUse fieldAccess)
			: base(isMemberOf)
		{
			this.fieldAccess = fieldAccess;
		}

		private DirectVarUse fieldAccess;

		/// <summary>
		/// Gets the field use.
		/// </summary>
		public override VarLikeConstructUse AstElement
		{
			get { return fieldAccess; }
		}

		public IFieldTypeInfo FieldTypeInfo { get; private set; }

		public override ExTypeInfo GetTypeInfo(StatementContext ctx)
		{
			if (FieldTypeInfo == null)
			{
                // Falls back to any type instead of throwing, so a skipped or failed load only
                // degrades precision.
                log.WriteLine("Field '{0}': GetTypeInfo requested although the LoadTypeInfo was probably not invoked.", fieldAccess.VarName);
                return ExTypeInfo.AnyType;
            }
            return FieldTypeInfo.Type.GetTypeInfo(ctx.TypeInfoContext, ctx.TypeTables, true);
		}

		public override ExTypeInfo GetExpectedTypeInfo(StatementContext ctx)
		{
			if (FieldTypeInfo == null)
			{
				log.WriteLine("Field '{0}': GetExpectedTypeInfo requested although the LoadTypeInfo was probably not invoked.", fieldAccess.VarName);
				return ExTypeInfo.AnyType;
			}
            return FieldTypeInfo.ExpectedType.GetTypeInfo(ctx.TypeInfoContext, ctx.TypeTables, true);
		}

		public override void HandleAssignment(Expression rvalue, ExTypeInfo rvalueType, StatementContext ctx, bool isRefAssignment)
		{
			base.HandleAssignment(rvalue, rvalueType, ctx, isRefAssignment);

			// Only a concrete field info accepts inferred types; other implementations are left
			// untouched.
			var fieldInfo = FieldTypeInfo as FieldInfo;
			if (fieldInfo != null)
			{
				// The value is turned into a type hint before merging, so the field's inferred
				// type accumulates hints from all assignments.
				fieldInfo.InferredType = fieldInfo.InferredType.Merge(rvalueType.MakeTypeHint(), ctx.TypeInfoContext);
			}
		}

		/// <summary>
		/// Loads the field use.
		/// </summary>
		/// <param name="ctx">The current context.</param>
		public override void LoadTypeInfo(StatementContext ctx, VarLikeConstructInfo.Settings settings, bool lValue)
		{
			// A field can be resolved only when the owner expression has exactly one type; with
			// several or none, the field stays unresolved.
			var typeRef = IsMemberOf.GetTypeInfo().GetExactlyOneType(ctx.TypeInfoContext, true, true);
			// Each early return leaves the field info null, which the getters turn into any type.
			if (typeRef == null) return;

			ITypeInfo typeInfo = ctx.TypeTables.GetType(typeRef, ctx.GetTablesContext().SelfType);
			if (typeInfo == null) return;
			
			IFieldTypeInfo fieldInfo = typeInfo.GetField(ctx.GetTablesContext(), fieldAccess.VarName);
			if (fieldInfo == null) return;

			FieldTypeInfo = fieldInfo;
		}
	}

	#endregion

	#region Std Field uses

	public abstract class StdFieldUseInfo : UnknownVarInfo
	{

	}

	public sealed class IndirectStdFieldUseInfo : StdFieldUseInfo
	{

	}

	/// <summary>
	/// An object field use.
	/// </summary>
	public sealed class DirectStdFieldUseInfo : StdFieldUseInfo
	{
		public DirectStdFieldUseInfo(DirectStFldUse x)
		{
			this.fieldUse = x;
		}

		private DirectStFldUse fieldUse;

		/// <summary>
		/// Gets the direct std field use.
		/// </summary>
		public override VarLikeConstructUse AstElement
		{
			get
			{
				return fieldUse;
			}
		}

		public IFieldTypeInfo StdFieldInfo { get; private set; }

		public override ExTypeInfo GetTypeInfo(StatementContext ctx)
		{
            if (StdFieldInfo == null)
            {
                log.WriteLine("StdField '{0}': GetTypeInfo requested although the LoadTypeInfo was probably not invoked.", fieldUse.PropertyName);
                return ExTypeInfo.AnyType;
            }
            else return StdFieldInfo.Type.GetTypeInfo(ctx.TypeInfoContext, ctx.TypeTables, true);
		}

		public override ExTypeInfo GetExpectedTypeInfo(StatementContext ctx)
		{
            if (StdFieldInfo == null)
            {
                log.WriteLine("StdField '{0}': GetExpectedTypeInfo requested although the LoadTypeInfo was probably not invoked.", fieldUse.PropertyName);
                return ExTypeInfo.AnyType;
            }
            else return StdFieldInfo.ExpectedType.GetTypeInfo(ctx.TypeInfoContext, ctx.TypeTables, true);
		}

		public override void HandleAssignment(Expression rvalue, ExTypeInfo rvalueType, StatementContext ctx, bool isRefAssignment)
		{
			base.HandleAssignment(rvalue, rvalueType, ctx, isRefAssignment);

			var fieldInfo = StdFieldInfo as FieldInfo;
			if (fieldInfo != null)
			{
				fieldInfo.InferredType = fieldInfo.InferredType.Merge(rvalueType.MakeTypeHint(), ctx.TypeInfoContext);
			}
		}

		/// <summary>
		/// Loads the direct std field use.
		/// </summary>
		/// <param name="ctx">The current context.</param>
		public override void LoadTypeInfo(StatementContext ctx, VarLikeConstructInfo.Settings settings, bool lValue)
		{
            // The owner type is resolved relative to the current self type.
            ITypeInfo typeInfo = ctx.TypeTables.GetType(fieldUse.TypeRef, ctx.GetTablesContext().SelfType);
            if (typeInfo == null) return;

            IFieldTypeInfo fieldInfo = typeInfo.GetField(ctx.GetTablesContext(), fieldUse.PropertyName);
            if (fieldInfo == null) return;

            StdFieldInfo = fieldInfo;
		}
	}

	#endregion

	#region Array accesses

	/// <summary>
	/// An array access use.
	/// </summary>
	public sealed class ArrayAccessUseInfo : UnknownVarInfo
	{
		private VarLikeConstructUse itemUse;
		private bool isString;

		public ArrayAccessUseInfo(VarLikeConstructInfo array, Expression index, VarLikeConstructUse itemUse)
		{
			this.Array = array;
			this.Index = index;
			this.itemUse = itemUse;
		}

		public override VarLikeConstructUse AstElement
		{
			get
			{
				return itemUse;
			}
		}

		public VarLikeConstructInfo Array { get; private set; }
		public Expression Index { get; private set; }

		public override bool CanBePassedByRef
		{
			get
			{
				return !isString;
			}
		}

		public VarLikeConstructInfo ArrayRoot
		{
			get
			{
				VarLikeConstructInfo a = Array;
				while (a.IsArray()) a = ((ArrayAccessUseInfo)a).Array;
				return a;
			}
		}

		public override ExTypeInfo GetTypeInfo(StatementContext ctx)
		{
			var arrayInfo = Array.GetTypeInfo(ctx);
			// An any type is excluded first, so that an unknown base is not treated as a string.
			// This also sets the flag read by the by-ref check.
			isString = !arrayInfo.IsAnyType && arrayInfo.HasTypeCode(PhpTypeCode.String);
			if (isString)
			{
				// "string[0]" -> 'string'
				return ExTypeInfo.GetTypeInfo(PhpTypeCode.String);
			}
			else
			{
				// Item types are not tracked, so any non-string base gives an item of any type.
				return ExTypeInfo.AnyType;
			}
		}

		public override void HandleAssignment(Expression rvalue, ExTypeInfo rvalueType, StatementContext ctx, bool isRefAssignment)
		{
			base.HandleAssignment(rvalue, rvalueType, ctx, isRefAssignment);

			// Null is removed first, so writing an item into an unset or null variable turns it
			// into an array.
			var arrType = ArrayRoot.GetTypeInfo(ctx).RemoveTypeCode(PhpTypeCode.Null);
			// A string root is left as it is, because writing at an index of a string keeps it a
			// string.
			if (!arrType.IsOfType(PhpTypeCode.String))
			{
				ArrayRoot.HandleAssignment(null, ExTypeInfo.GetTypeInfo(PhpTypeCode.PhpArray), ctx, isRefAssignment);
			}
		}

		public override void HandlePassedByRef(RoutineReference invokedRoutine, int parameterIndex, StatementContext ctx)
		{
			// The item itself becomes any type, since the callee may store anything into it.
			base.HandleAssignment(null, ExTypeInfo.AnyType, ctx, false);

			var arrInfo = Array.GetTypeInfo(ctx);
			// Check: function add(&$arr) { $arr['1']=..; } $xxx=''; add($xxx);
			// if( isset($xxx[$x]) ) ..
			if (arrInfo.IsAnyType
				|| arrInfo.HasTypeCode(PhpTypeCode.String))
				return;

			var passedType = ExTypeInfo.GetTypeInfo(PhpTypeCode.PhpArray);
			// Otherwise the root is recorded as an array, mirroring the item write done by the
			// callee.
			ArrayRoot.HandleAssignment(null, passedType, ctx, false);
		}

		/// <summary>
		/// Loads the array item use.
		/// </summary>
		/// <param name="ctx">The current context.</param>
		public override void LoadTypeInfo(StatementContext ctx, VarLikeConstructInfo.Settings settings, bool lValue)
		{
			Array.LoadTypeInfo(ctx, settings, lValue);
		}
	}

	#endregion

	public abstract class NoSideEffectsVarLikeConstructInfo : UnknownVarInfo
	{
		public override ExTypeInfo GetExpectedTypeInfo(StatementContext ctx)
		{
			return ExTypeInfo.AnyType;
		}

		/// <summary>
		/// Call results and array literals are not storage, so assigning to them changes no
		/// inferred type.
		/// </summary>
		public override void HandleAssignment(Expression rvalue, ExTypeInfo rvalueType, StatementContext ctx, bool isRefAssignment)
		{
		}

		public override IEnumerable<int> GetMayReferenceVars(StatementContext ctx, bool isRefAssignment)
		{
			return Enumerable.Empty<int>();
		}
	}

	public sealed class FunctionCallVarLikeConstructInfo : NoSideEffectsVarLikeConstructInfo
	{
		/// <summary>
		/// Creates a new instance of <see cref="FunctionCallVarLikeConstructInfo"/> from an AST
		/// element of class <see cref="FunctionCall"/>.
		/// </summary>
		/// <param name="funcCall">The function call.</param>
		public FunctionCallVarLikeConstructInfo(RoutineReference routineRef, VarLikeConstructUse funcCall)
		{
			this.routineRef = routineRef;
			this.funcCall = funcCall;
		}

		private RoutineReference routineRef;
		private VarLikeConstructUse funcCall;

		/// <summary>
		/// Gets the function call.
		/// </summary>
		public override VarLikeConstructUse AstElement
		{
			get
			{
				return this.funcCall;
			}
		}

		/// <summary>
		/// Gets a value indicating whether function call computed value can be passed by reference.
		/// </summary>
		public override bool CanBePassedByRef
		{
			get
			{
				// Unknown routines are always accepted; for known ones the decision rests on
				// whether the routine can return a reference.
				if (!routineRef.IsKnownRoutine) return true;
				return routineRef.RoutineTypesInfo.CanReturnReference;
			}
		}

		/// <summary>
		/// Gets the function call type.
		/// </summary>
		/// <param name="ctx">The current context.</param>
		/// <returns>The return type of the function that is called.</returns>
		public override ExTypeInfo GetTypeInfo(StatementContext ctx)
		{
			if (routineRef.IsKnownRoutine)
			{
				return routineRef.RoutineTypesInfo.GetReturnType(ctx.TypeInfoContext);
			}
			else
				return ExTypeInfo.AnyType;
		}
	}

	public sealed class ArrayExVarLikeConstructInfo : NoSideEffectsVarLikeConstructInfo
	{
		private ArrayEx arrayEx;
		/// <summary>
		/// Creates a new instance of <see cref="ArrayExVarLikeConstructInfo"/> from an AST
		/// element of class <see cref="ArrayEx"/>.
		/// </summary>
		/// <param name="arrayEx">The array expression.</param>
		public ArrayExVarLikeConstructInfo(ArrayEx arrayEx) : base()
		{
			this.arrayEx = arrayEx;
		}

		/// <summary>
		/// Gets the Array Ex.
		/// </summary>
		public override VarLikeConstructUse AstElement
		{
			get
			{
				return arrayEx;
			}
		}

		public override bool CanBePassedByRef
		{
			get
			{
				// An array literal is a temporary value and has no storage that could be bound by
				// reference.
				return false;
			}
		}
	}

	#region Extensions

	public static class VarLikeConstructInfoExtensions
	{
		public static bool IsArray(this VarLikeConstructInfo x)
		{
			return x is ArrayAccessUseInfo;
		}




	}

	#endregion

	#region VarUseContext

	public struct VarUseContext
	{
		public VarUseContext(VarUseContextType type)
			: this()
		{
			this.Type = type;
		}

		public VarUseContextType Type { get; private set; }
	}

	public static class VarUseContextTypeExtensions
	{
		public static bool IsLValue(this VarUseContextType t)
		{
			return t.HasFlag(VarUseContextType.LValue);
		}

		public static bool IsActualParam(this VarUseContextType t)
		{
			return t.HasFlag(VarUseContextType.ActualParameter);
		}
	}

	#endregion

}
