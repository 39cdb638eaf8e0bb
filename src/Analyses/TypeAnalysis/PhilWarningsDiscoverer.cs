/*
 * Walks a routine's intermediate form and collects type-related warnings. The base visitor calls
 * the overrides for unary and binary expressions, variable uses, assignments, calls and return
 * statements. Each override reads the type info already attached to the AST elements, compares it
 * with an expected type through CheckTypeMismatch and appends results through ReportWarning. The
 * one piece of shared state is the warning list, which only grows and is exposed through Warnings.
 * WarningSettings chooses between must-be and may-be mismatch checks, and TypeAnalysisSettings
 * gates the uninitialized-argument check.
 */
using PHP.Core.AST;
using PHP.Core.Text;
using PHP.ControlFlow.Framework.AST;
using PHP.ControlFlow.Framework.Phil;
using PHP.ControlFlow.Framework.Tables;
using PHP.ControlFlow.Framework.TypeAnalysis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PHP.ControlFlow.Analyses.TypeAnalysis
{
    /// <summary>
    /// Discovers warnings in a routine.
    /// </summary>
    public class PhilWarningsDiscoverer : RPhilVisitor
    {
        /// <summary>
        /// The routine context and type tables go to the base visitor; the two settings objects are
        /// kept for the checks below.
        /// </summary>
        public PhilWarningsDiscoverer(RoutineContext routineContext, 
            ITypeTables tables, 
            TypeAnalysisSettings typeAnalysisSettings,
            WarningAnalysisSettings warningSettings)
            : base(routineContext, tables)
        {
            this.TypeAnalysisSettings = typeAnalysisSettings;
            this.WarningSettings = warningSettings;
        }

        public TypeAnalysisSettings TypeAnalysisSettings { get; private set; }
        public WarningAnalysisSettings WarningSettings { get; private set; }

        /// <summary>
        /// Returns the live list, so warnings from later visits appear here in the order they were
        /// reported.
        /// </summary>
        public IEnumerable<Warning> Warnings
        {
            get { return warnings; }
        }

        protected override void VisitUnaryEx(UnaryEx x)
        {
            if (x.Expr == null)
                return;
            
            // The expected operand type depends on the operator and on whether implicit boolean
            // conversions are accepted.
            var expectedOpType = TypesHelper.GetUnaryOperationExpectedOpType(x.Operation, WarningSettings.ImplicitBoolConversions);

            // An any-type expectation means the operator accepts every operand, so there is
            // nothing to compare.
            if (expectedOpType.IsAnyType) return;

            if (CheckTypeMismatch(expectedOpType, x.Expr.GetTypeInfo()))
            {
                ReportWarning(AnalysisWarnings.TypeMismatch, x.Expr.Span, x.Expr.Span, ToString(expectedOpType), ToString(x.Expr.GetTypeInfo()));
            }
        }

        /// <summary>
        /// Only bitwise operators and addition are checked; every other operator passes silently.
        /// </summary>
        protected override void VisitBinaryEx(Operations op, Expression binaryExpressionElement, Expression left, Expression right)
        {
            switch (op)
            {
                case Operations.BitOr:
                case Operations.BitXor:
                case Operations.BitAnd:
                    // Each operand is checked on its own, so `"a" | 1.5` can yield two warnings,
                    // both anchored on the whole expression.
                    if (CheckTypeMismatch(PhpTypeCode.Integer, left.GetTypeInfo()))
                        ReportWarning(AnalysisWarnings.TypeMismatch, binaryExpressionElement.Span, left.Span, PhpTypeCode.Integer.ToUserString(), ToString(left.GetTypeInfo()));
                    if (CheckTypeMismatch(PhpTypeCode.Integer, right.GetTypeInfo()))
                        ReportWarning(AnalysisWarnings.TypeMismatch, binaryExpressionElement.Span, right.Span, PhpTypeCode.Integer.ToUserString(), ToString(right.GetTypeInfo()));
                    break;
                case Operations.Add:
                    var tleft = left.GetTypeInfo();
                    // Addition warns when either side may be a string, with both operand spans as
                    // message arguments.
                    if (tleft.IsOfType(PhpTypeCode.String, true) || right.GetTypeInfo().IsOfType(PhpTypeCode.String, true))
                        ReportWarning(AnalysisWarnings.AddingStrings, binaryExpressionElement.Span, left.Span, right.Span);
                    break;
            }
        }

        protected override void VisitVarLikeConstruct(VarLikeConstructUse astElement, VarLikeConstructInfo info, VarUseContext ctx)
        {
            // For a property access, the object it is read from must not be null or scalar.
            FieldUseInfo field;
            if ((field = info as FieldUseInfo) != null)
            {
                CheckNullDereference(field.IsMemberOf);
            }

            var isLValue = ctx.Type.IsLValue();

            ArrayAccessUseInfo aa;
            if ((aa = info as ArrayAccessUseInfo) != null)
            {
                var arrExpr = aa.Array.AstElement;

                if (arrExpr != null)
                {
                    var astWarning = AnalysisWarnings.ScalarWithArraySubscript;

                    // Writing through a subscript on a scalar is reported as
                    // CannotUseScalarAsArray; only reading it is ScalarWithArraySubscript.
                    if (isLValue)
                        astWarning = AnalysisWarnings.CannotUseScalarAsArray;

                    CheckArraySubscription(arrExpr.GetTypeInfo(), arrExpr.Span, astWarning);

                    CheckIndex(aa.Index);
                }
            }

            // Writes assign the variable, and actual parameters are checked in VisitRoutineCall,
            // so only plain reads reach the uninitialized check.
            if (isLValue || ctx.Type.IsActualParam())
                return;

            if (astElement.GetTypeInfo().IsUninitialized)
            {
                ReportWarning(AnalysisWarnings.UninitializedVarUse, astElement.Span, astElement.Span);
            }
        }

        protected override void VisitAssignment(Expression assignElement, Expression lvalue, ICanBeAssignedInfo lvalueInfo, Expression rvalue, bool isRefAssign)
        {
            // A reference assignment binds the variable rather than copying a value, so no
            // expected type applies.
            if (isRefAssign) return;

            // The target's expected type is resolved in a statement context with no extra element.
            var expectedType = lvalueInfo.GetExpectedTypeInfo(CreateStatementContext());
            var type = rvalue.GetTypeInfo();

            if (CheckTypeMismatch(expectedType, type))
            {
                // list(...) takes its items from an array: any other right side has its own warning.
                if (lvalueInfo is ListExInfo)
                    ReportWarning(AnalysisWarnings.ListExWithoutArrayAsRValue, assignElement.Span, ToString(type));
                else
                ReportWarning(AnalysisWarnings.TypeMismatch, lvalue.Span, lvalue.Span, ToString(expectedType), ToString(type));
            }
        }

        protected override void VisitRoutineCall(Expression funcCall, IList<ActualParam> parameters, VarLikeConstructInfo[] parametersVarUseInfos, RoutineReference routineRef, VarLikeConstructInfo callVarUseInfo)
        {
            var vc = funcCall as FunctionCall;
            if (vc != null && vc.IsMemberOf != null)
            {
                CheckNullDereference(vc.IsMemberOf);
            }

            // Hint references skip argument checks; the null-dereference check above has already
            // run.
            if (routineRef.IsHint)
                return;

            var name = GetRoutineName(funcCall);

            // The reported number is the argument count plus one, the 1-based position of the
            // first missing argument: one argument passed to a routine with three mandatory ones
            // reports 2.
            if (parameters.Count < routineRef.RoutineTypesInfo.MandatoryParametersCount)
                ReportWarning(AnalysisWarnings.MissingMandatoryParameters, funcCall.Span, name, parameters.Count + 1);

            for (int i = 0; i < parameters.Count; i++)
            {
                ActualParam p = parameters[i];

                var expectedType = routineRef.RoutineTypesInfo.GetParamTypeInfo(i, TypeInfoContext);
                var type = p.Expression.GetTypeInfo();

                if (CheckTypeMismatch(expectedType, type))
                {
                    // Positions in messages are 1-based, so the first argument is reported as 1.
                    ReportWarning(AnalysisWarnings.FunctionParameterTypeMismatch, p.Span, i + 1, name, ToString(type), ToString(expectedType));
                }

                // A by-reference parameter needs an expression that allows references and a
                // variable-use info that may be passed by reference; either failure gives the same
                // warning.
                if (routineRef.RoutineTypesInfo.IsParamPassedByRef(i))
                {
                    if (!p.Expression.AllowsPassByReference)
                    {
                        ReportWarning(AnalysisWarnings.CannotBePassedAsReference, p.Span, p.Span, name);
                    }
                    else if (parametersVarUseInfos[i] == null || !parametersVarUseInfos[i].CanBePassedByRef)
                    {
                        ReportWarning(AnalysisWarnings.CannotBePassedAsReference, p.Span, p.Span, name);
                    }
                }

                // An uninitialized argument is only reported where the parameter cannot be by
                // reference, since a by-reference call may be what initializes it.
                if (parametersVarUseInfos[i] != null && TypeAnalysisSettings.WarningsAnalysis && !routineRef.RoutineTypesInfo.CanParamBePassedByRef(i))
                {
                    if (p.Expression.GetTypeInfo().IsUninitialized)
                    {
                        ReportWarning(AnalysisWarnings.UninitializedVarUse, p.Span, p.Span);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the name shown in messages: the qualified name for a direct call, Class::method
        /// for a direct static call, the class name for new, and the expression's text otherwise.
        /// </summary>
        private static string GetRoutineName(Expression funcCall)
        {
            var fc = funcCall as DirectFcnCall;
            if (fc != null)
                return fc.QualifiedName.ToString();

            var dstmc = funcCall as DirectStMtdCall;
            if (dstmc != null)
                return dstmc.ClassName + "::" + dstmc.MethodName;

            var nw = funcCall as NewEx;
            if (nw != null)
                return nw.ClassNameRef.QualifiedName.ToString();

            return funcCall.ToString();
        }

        protected override void VisitIssetEx(IssetEx x)
        {
            // Do nothing.
        }

        /// <summary>
        /// Only return statements that carry an expression are checked.
        /// </summary>
        protected override void VisitJumpStmt(JumpStmt x)
        {
            if (x.Type != JumpStmt.Types.Return)
                return;
            if (x.Expression == null)
                return;

            var type = x.Expression.GetTypeInfo();

            // do warning only if return type is explicitly specified
            if (!RoutineContext.RoutineTypesInfo.ReturnTypeHint.IsUninitialized)
            {
                if (CheckTypeMismatch(RoutineContext.RoutineTypesInfo.ReturnTypeHint, type))
                {
                    ReportWarning(AnalysisWarnings.ReturnTypeMismatch, x.Expression.Span, RoutineContext.RoutineTypesInfo.RoutineDecl.Name.Value, ToString(type), ToString(RoutineContext.RoutineTypesInfo.ReturnTypeHint));
                }
            }
        }

        /// <summary>
        /// A receiver that may be null gets DereferencingNull and no further check; otherwise a
        /// known type that mismatches an object gets DereferencingScalar.
        /// </summary>
        private void CheckNullDereference(Expression isMemberOf)
        {
            var type = isMemberOf.GetTypeInfo();
            if (type.IsOfType(PhpTypeCode.Null))
            {
                ReportWarning(
                    AnalysisWarnings.DereferencingNull, isMemberOf.Span, isMemberOf.Span, ToString(isMemberOf.GetTypeInfo())
                    );
                return;
            }

            if (!type.IsUninitialized)
            {
                // Any object, of whatever class, may be dereferenced.
                var objectType = ExTypeInfo.GetTypeInfo(PhpTypeCode.UnknownObject, PhpTypeCode.Object);
                if (CheckTypeMismatch(objectType, type))
                {
                    ReportWarning(AnalysisWarnings.DereferencingScalar, isMemberOf.Span, isMemberOf.Span, ToString(isMemberOf.GetTypeInfo()));
                }
            }
        }

        /// <summary>
        /// Checks if actual can be assigned in context of expected (respecting setting MustBeType).
        /// </summary>
        private bool CheckTypeMismatch(ExTypeInfo expected, ExTypeInfo actual)
        {
            // An uninitialized actual type is never a mismatch; such values are reported as
            // uninitialized uses instead.
            if (actual.IsUninitialized)
                return false;

            // Must-be mode reports only certain mismatches; may-be mode also reports types that
            // could mismatch.
            return WarningSettings.MustBeTypeMismatchAnalysis
                ? expected.MustBeTypeMismatch(actual, RoutineContext.TypeInfoContext, Tables)
                : expected.MayBeTypeMismatch(actual, RoutineContext.TypeInfoContext, Tables);
        }

        private bool CheckTypeMismatch(PhpTypeCode expectedTypeCode, ExTypeInfo actual)
        {
            return CheckTypeMismatch(ExTypeInfo.GetTypeInfo(expectedTypeCode), actual);
        }

        private void CheckArraySubscription(ExTypeInfo type, Span position, AnalysisWarnings warning)
        {
            // Unknown, any and object types are not judged, so only known non-object types can
            // produce a warning.
            if (type.IsUninitialized || type.IsAnyType || type.IsObject || type.IsAnyObject)
                return;

            // Strings are accepted as well as arrays, since PHP allows subscripting a string.
            if (type.IsNotOfType(PhpTypeCode.PhpArray, true) && type.IsNotOfType(PhpTypeCode.String, true))
                ReportWarning(warning, position, position, ToString(type));
        }
        private void CheckIndex(Expression idx)
        {
            // An index may be an integer or a string; an absent index, as in an append, is
            // skipped.
            var expType = ExTypeInfo.GetTypeInfo(PhpTypeCode.Integer).AddTypeCode(PhpTypeCode.String);
            if (idx != null && CheckTypeMismatch(expType, idx.GetTypeInfo()))
                ReportWarning(AnalysisWarnings.ArrayIndexMustBeStringOrInteger, idx.Span, idx.Span, ToString(idx.GetTypeInfo()));
        }

        /// <summary>
        /// Each warning is tied to the routine's declaration; the remaining arguments fill the
        /// message.
        /// </summary>
        private void ReportWarning(AnalysisWarnings warning, Span span, params object[] args)
        {
            warnings.Add(new Warning(warning, RoutineContext.RoutineTypesInfo.RoutineDecl, span, args));
        }

        private string ToString(ExTypeInfo e)
        {
            // Types are rendered for messages within the routine's type info context.
            return e.ToUserString(TypeInfoContext);
        }

        private StatementContext CreateStatementContext()
        {
            // Statement contexts are created fresh for each assignment check.
            return new StatementContext(RoutineContext, Tables, null);
        }

        public TypeInfoContext TypeInfoContext { get { return RoutineContext.TypeInfoContext; } }
        private IList<Warning> warnings = new List<Warning>();
    }
}
