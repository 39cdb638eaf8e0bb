/*
 * Folds PHP expressions to constant values while a control flow graph is walked, storing each
 * result on its AST node with SetValue so that parent expressions can read it back with GetValue.
 * VisitFlowGraph linearizes the blocks, and the RPhilVisitor base calls the overrides below. Each
 * override reads its operands' stored values, so it relies on the operands having been visited
 * first. ExpressionValue.NotAConstant marks a value that cannot be known. Type facts from
 * GetTypeInfo decide isset, instanceof, single-argument type-test calls and identity checks.
 * Integer arithmetic is done in long and then narrowed back by Narrow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PHP.Core.AST;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.TypeAnalysis;
using PHP.ControlFlow.Framework.Utils;
using CfGraph = PHP.ControlFlow.Framework.ControlFlowGraph;


namespace PHP.ControlFlow.Analyses
{
	public class ExpressionEvaluator : RPhilVisitor
	{
		public ExpressionEvaluator(RoutineContext routineCtx, ITypeTables tables)
			:base(routineCtx, tables)
		{
		}

        /// <summary>
        /// Blocks are linearized one at a time in the graph's order; the only thing carried between
        /// blocks is the values stored on nodes.
        /// </summary>
        public void VisitFlowGraph(CfGraph graph)
        {
            foreach (var block in graph.Blocks)
            {
                Linearize(block);
            }
        }

		protected override void VisitConstantUse(Expression astElement, IConstantTypeInfo constantInfo)
		{
			// With no constant info the node's value is left as it was.
			if (constantInfo != null)
			{
			    astElement.SetValue(constantInfo.Value);
			}
		}

		protected override void VisitConcatEx(ConcatEx x)
		{
			StringBuilder sb = null;
			// The node is marked NotAConstant before the loop, so every early return leaves that
			// mark and only a completed fold replaces it.
			x.SetValue(ExpressionValue.NotAConstant);
			foreach (var expr in x.Expressions)
			{
				var value = expr.GetValue();
				// A single part with an unknown value makes the whole concatenation unknown.
				if (value == ExpressionValue.NotAConstant)
					return;

				// A null value is skipped and adds no text.
				if (value != null)
				{
					if (value is string || value is int || value is long || value is bool)
					{
						if (sb == null)
							sb = new StringBuilder();
						// PHP writes true as "1" and false as "".
						sb.Append(value is bool ? ((bool)value ? "1" : "") : value);
					}
					else
					{
						// Any other kind of value, such as a double, stops the fold because its
						// text form is not produced here.
						return;
					}
				}
			}
			// For example, the parts "a", 1 and true fold to "a11", and parts that are all null
			// fold to the empty string.
			if (sb != null)
			{
				x.SetValue(sb.ToString());
			}
			else
			{
				x.SetValue(string.Empty);
			}
		}

	    protected override void VisitIssetEx(IssetEx x)
	    {
			// The same pattern is used here: the node is marked unknown first and is overwritten
			// only once every variable has been checked.
			x.SetValue(ExpressionValue.NotAConstant);
			bool allInitialized = true;

			foreach (var varUse in x.VarList)
			{
				var varInfo = varUse.GetTypeInfo();
				// If the variable's type is unknown or comes only from a hint, the answer cannot
				// be fixed.
				if (varInfo.IsAnyType || varInfo.IsTypeHint)
					return;

				// One uninitialized variable makes isset false, and the loop stops without
				// checking the rest.
				if (varInfo.IsUninitialized)
				{
					allInitialized = false;
					break;
				}
				
				// A variable that can only be null also makes the result false. A variable that
				// may be null among other types leaves the result unknown.
				var typecodes = varInfo.TypeCodes.ToList();
				if (typecodes.Count == 1 && typecodes[0] == PhpTypeCode.Null)
				{
					allInitialized = false;
					break;
				}
				else if (typecodes.Contains(PhpTypeCode.Null) && typecodes.Count > 1)
				{
					return;
				}
			}
			// The result is true only when every variable passed both checks, and an empty list
			// also gives true.
			x.SetValue(allInitialized);
	    }

		protected override void VisitInstanceOfEx(InstanceOfEx x)
		{
			x.SetValue(ExpressionValue.NotAConstant);
			// Only a class named directly in the code is resolved.
			if (!(x.ClassNameRef is DirectTypeRef))
				return;

			var typeInfo = x.Expression.GetTypeInfo();
			if (typeInfo.IsAnyType || typeInfo.IsAnyObject || typeInfo.IsTypeHint)
				return;

			// If the operand may be a subclass and the target is an interface, that subclass might
			// implement it, so nothing is decided.
			if (typeInfo.IsObject && typeInfo.IncludesSubclasses)
			{
				var classInfo = Tables.GetType(x.ClassNameRef, RoutineContext.GetSelfType());
				if (classInfo.IsInterface)
					return;
			}

			var xValue = ExpressionValue.NotAConstant;
			// For an object, the result is false when its types must miss the target's class
			// family. It is true when intersecting with that family leaves the type unchanged,
			// which means every possible type lies inside it. Otherwise the result stays unknown.
			if (typeInfo.IsObject)
			{
				var subclasses = ExTypeInfo.GetSubclasses(
					x.ClassNameRef, RoutineContext.TypeInfoContext, Tables);

				if (typeInfo.MustBeTypeMismatch(subclasses, RoutineContext.TypeInfoContext, Tables))
				{
					xValue = false;
				}
				else if (typeInfo.Intersection(
					subclasses, RoutineContext.TypeInfoContext, Tables).Equals(typeInfo))
				{
					xValue = true;
				}
			}
			else
			{
				// An operand that is not an object folds to false, for example an int.
				xValue = false;
			}
			x.SetValue(xValue);
		}

		protected override void VisitConditionalJoinPointResultExpression(
			PhilConditionalJoinPoint joinPoint, Expression resultExpr)
		{
			var truePart = joinPoint.Conditional.TrueExpr.Element as Expression;
			var falsePart = joinPoint.Conditional.FalseExpr.Element as Expression;

			// Both arms must be expressions for their values to be compared.
			if (truePart == null || falsePart == null)
				return;

			var trueVal = truePart.GetValue();
			var falseVal = falsePart.GetValue();

			// When both arms carry the same value, the result does not depend on the condition.
			// For example, two arms that are both 1 give 1. Otherwise the result is left unset.
			if (object.Equals(trueVal, falseVal))
				resultExpr.SetValue(trueVal);
		}

		protected override void VisitRoutineCall(
			Expression funcCall, IList<ActualParam> parameters,
			VarLikeConstructInfo[] parametersVarUseInfos, RoutineReference routineRef, 
			VarLikeConstructInfo callVarUseInfo)
		{
			// Only a known routine called with exactly one argument is considered.
			if (!routineRef.IsKnownRoutine || parameters.Count != 1)
				return;
			
			var intrinsicUse = funcCall as DirectFcnCall;
			if (intrinsicUse == null)
				return;

			var paramTypeInfo = parameters[0].Expression.GetTypeInfo();
			if (paramTypeInfo.IsUninitialized || paramTypeInfo.IsAnyType 
				|| paramTypeInfo.IsAnyObject || paramTypeInfo.IsTypeHint)
				return;

			ExTypeInfo intrinsicTypes;
			// TypeIntrinsic gives the set of type codes that a function tests for, looked up by
			// the function's qualified name.
			if (IntrinsicFunctions.TypeIntrinsic.TryGetValue(intrinsicUse.QualifiedName, out intrinsicTypes))
			{
				var paramTypeSet = new HashSet<PhpTypeCode>(paramTypeInfo.TypeCodes);
				var intrinsicTypeSet = new HashSet<PhpTypeCode>(intrinsicTypes.TypeCodes);

				// If every type the argument can have is in the tested set, the call is always
				// true.
				if (intrinsicTypeSet.IsSupersetOf(paramTypeSet))
				{
					funcCall.SetValue(true);	// return always true
					return;
				}
				
				// If the two sets share no type, the call is always false. For a partial overlap,
				// such as {Int, Null} tested against {Int}, nothing is stored.
				intrinsicTypeSet.IntersectWith(paramTypeSet);
				if (intrinsicTypeSet.Count == 0)
				{
					funcCall.SetValue(false);	// return always false
				}
			}
		}

		protected override void VisitUnaryEx(UnaryEx x)
		{
			object argVal = null;
			switch(x.Operation)
			{
				case Operations.Not:
					argVal = x.Expr.GetValue();
					// Logical not folds only a bool operand.
					if (argVal is bool)
						x.SetValue(!((bool)argVal));
					else
						x.SetValue(ExpressionValue.NotAConstant);
					break;
				case Operations.BitNot:
					argVal = x.Expr.GetValue();
					// Bitwise not folds only an int operand.
					if (argVal is int)
						x.SetValue(~((int)argVal));
					else
						x.SetValue(ExpressionValue.NotAConstant);
					break;
				case Operations.AtSign:
					// The @ operator only silences errors, so the operand's value passes through
					// unchanged.
					x.SetValue(x.Expr.GetValue());
					break;
				case Operations.Minus:
					argVal = x.Expr.GetValue();
					if (argVal is int)
						x.SetValue(-((int)argVal));
					else
						x.SetValue(ExpressionValue.NotAConstant);
					break;
				case Operations.Print:
					// print always yields 1.
					x.SetValue(1);
					break;
				default:
					x.SetValue(ExpressionValue.NotAConstant);
					break;
			}
		}

		protected override void VisitBinaryEx(
			Operations operation, Expression x, Expression left, Expression right)
		{
            // If either operand is unknown, the result stays NotAConstant.
            x.SetValue(ExpressionValue.NotAConstant);

			var leftVal = left.GetValue();
			if (leftVal == ExpressionValue.NotAConstant)
				return;

			var rightVal = right.GetValue();
			if (rightVal == ExpressionValue.NotAConstant)
				return;

            var leftInfo = left.GetTypeInfo();
            var rightInfo = right.GetTypeInfo();
            
            var value = GetValue(operation, leftVal, rightVal, leftInfo, rightInfo);
            // A post increment or decrement yields the variable's old value.
            var incDecEx = x as IncDecEx;
            // A post-increment or post-decrement takes the operand's value from before the change,
            // while the pre forms take the computed value.
            x.SetValue(incDecEx != null && incDecEx.Post ? leftVal : value);
		}

		private object DoOp<T>(object leftVal, object rightVal, Func<T, T, object> op)
		{
			// Both operands must be exactly of type T. A mix such as an int and a long, both of
			// which Narrow can produce, is not folded.
			if (leftVal is T && rightVal is T)
			{
				return op((T) leftVal, (T) rightVal);
			}
			else
			{
				return ExpressionValue.NotAConstant;
			}
		}

        /// <summary>
        /// This is called only after the two values are already known to be equal, and it decides
        /// whether their types also match.
        /// </summary>
        private object AreIdentical(ExTypeInfo a, ExTypeInfo b)
        {
            if (a.IsUninitialized || b.IsUninitialized || a.IsAnyType || b.IsAnyType ||
                a.IsAnyObject || b.IsAnyObject || a.IsTypeHint || b.IsTypeHint)
            {
                return ExpressionValue.NotAConstant;
            }

            PhpTypeCode atc, btc;
            // Each side must have exactly one possible type code, or the result is unknown.
            if (!a.TypeCodes.TryGetSingle(out atc) || !b.TypeCodes.TryGetSingle(out btc))
            {
                return ExpressionValue.NotAConstant;
            }

            if (atc != btc)
            {
                return false;
            }

            // Equal values with the same type code that is not Object are identical.
            if (atc != PhpTypeCode.Object)
            {
                return true;
            }
            else
            {
                var atype = a.GetExactlyOneType(
                    RoutineContext.TypeInfoContext, includeTypeHints: false, ignoreIncludeSubclasses: false);
                var btype = b.GetExactlyOneType(
                    RoutineContext.TypeInfoContext, includeTypeHints: false, ignoreIncludeSubclasses: false);
                if (atype == null || btype == null)
                {
                    return ExpressionValue.NotAConstant;
                }
                // Two objects are identical here when both resolve to exactly one type and those
                // types have the same qualified name.
                return atype.GenericQualifiedName.Equals(btype.GenericQualifiedName);
            }
        }

		private object GetValue(Operations operation, object leftVal, object rightVal,
			ExTypeInfo leftType, ExTypeInfo rightType)
		{
			switch (operation)
			{
				case Operations.Xor:
					return DoOp<bool>(leftVal, rightVal, (a, b) => a ^ b);
				case Operations.Or:
					return DoOp<bool>(leftVal, rightVal, (a, b) => a || b);
				case Operations.And:
					return DoOp<bool>(leftVal, rightVal, (a, b) => a && b);
				case Operations.BitOr:
					return DoOp<int>(leftVal, rightVal, (a, b) => a | b);
				case Operations.BitXor:
					return DoOp<int>(leftVal, rightVal, (a, b) => a ^ b);
				case Operations.BitAnd:
					return DoOp<int>(leftVal, rightVal, (a, b) => a & b);
				case Operations.Equal:
					return LooselyEqual(leftVal, rightVal);
				case Operations.NotEqual:
					{
						var result = LooselyEqual(leftVal, rightVal);
						return result is bool ? !(bool)result : result;
					}
                case Operations.Identical:
                    // Unequal values are never identical, whatever their types. Equal values still
                    // need their types checked, so 1 and 1 with both sides int give true.
                    return object.Equals(leftVal, rightVal) ? AreIdentical(leftType, rightType) : false;
                case Operations.NotIdentical:
                    {
                        var result = object.Equals(leftVal, rightVal) ? AreIdentical(leftType, rightType) : false;
                        if (result is bool)
                        {
                            return !(bool)result;
                        }
                        else
                        {
                            return result;
                        }
                    }
				case Operations.Less:
					return DoOp<int>(leftVal, rightVal, (a, b) => a < b);
				case Operations.Greater:
					return DoOp<int>(leftVal, rightVal, (a, b) => a > b);
				case Operations.LessOrEqual:
					return DoOp<int>(leftVal, rightVal, (a, b) => a <= b);
				case Operations.GreaterOrEqual:
					return DoOp<int>(leftVal, rightVal, (a, b) => a >= b);
				case Operations.ShiftLeft:
					// A shift count outside 0 to 63 is not folded. The shift is done in long, so 1
					// << 40 gives the long 1099511627776.
					return DoOp<int>(leftVal, rightVal, (a, b) => b >= 0 && b < 64 ? Narrow((long)a << b) : ExpressionValue.NotAConstant);
				case Operations.ShiftRight:
					return DoOp<int>(leftVal, rightVal, (a, b) => b >= 0 && b < 64 ? Narrow((long)a >> b) : ExpressionValue.NotAConstant);
				case Operations.Add:
					// The sum is computed in long before narrowing, so int.MaxValue + 1 becomes
					// the long 2147483648 instead of wrapping around.
					return DoOp<int>(leftVal, rightVal, (a, b) => Narrow((long)a + b));
				case Operations.Sub:
					return DoOp<int>(leftVal, rightVal, (a, b) => Narrow((long)a - b));
				case Operations.Mul:
					return DoOp<int>(leftVal, rightVal, (a, b) => Narrow((long)a * b));
				case Operations.Div:
                    // Division is never folded.
                    return ExpressionValue.NotAConstant;
				case Operations.Mod:
					return DoOp<int>(leftVal, rightVal,
						(a, b) => b != 0 ? a % b : ExpressionValue.NotAConstant);
				default:
					return ExpressionValue.NotAConstant;
			}
		}

		/// <summary>
		/// An integer result is an int while it fits, else the long that PHP's 64-bit integer holds.
		/// </summary>
		private static object Narrow(long value)
		{
			// For example, 3000000000 is out of int range and so stays a long.
			return value >= int.MinValue && value <= int.MaxValue ? (object)(int)value : value;
		}

		/// <summary>
		/// PHP's loose ==: numbers and numeric strings compare by their numeric value, two values of
		/// one other kind (or two nulls) as they are; other pairs, such as 0 and false, are left
		/// unfolded.
		/// </summary>
		private static object LooselyEqual(object a, object b)
		{
			double x, y;
			// Two numeric operands compare as doubles, so "1e1" == 10 gives true.
			if (IsNumber(a, out x) && IsNumber(b, out y))
				return x == y;
			// Two nulls are equal. A null paired with a non-null value is not folded. Values of
			// the same runtime type compare with Equals, so "abc" == "ABC" gives false.
			if (a == null || b == null ? a == b : a.GetType() == b.GetType())
				return object.Equals(a, b);
			return ExpressionValue.NotAConstant;
		}

		private static bool IsNumber(object value, out double number)
		{
			number = 0;
			// Ints, longs and doubles count as numbers. A string counts only if it parses as a
			// float in the invariant culture, and a parsed NaN or infinity is rejected. Any other
			// value, including a bool, is not a number.
			if (value is int || value is long || value is double)
				number = Convert.ToDouble(value);
			else if (!(value is string) || !double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
				|| double.IsNaN(number) || double.IsInfinity(number))
				return false;
			return true;
		}
	}
}
